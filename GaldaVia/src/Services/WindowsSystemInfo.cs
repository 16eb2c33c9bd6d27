/*
 * Collects Windows host information for the rest of the application: processor core counts,
 * memory, GPU rendering tier, displays and display adapters, printers, default browser, OS name,
 * and machine make and model. Most refresh methods write the base class's properties and return
 * early when Globals.SuppressSystemInfo is set. Refresh runs on the main thread: it invalidates
 * the cached display and audio lists, runs the base refresh, and then reads make and model. Slow
 * sources are isolated from the caller: WMI queries run on a worker task with a timeout, and
 * printer enumeration runs on the print context's dispatcher and is cached once it finds any
 * printers. The hardware fingerprint passed to the base is a hex MD5 hash of the system volume's
 * serial number.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Printing;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using Humanizer.Bytes;
using Microsoft.Win32;
using OblaRo.Collections;
using OblaRo.Devices;
using OblaRo.Extensions;
using OblaRo.Printing;
using OblaRo.Spatial;
using OblaRo.Threading;
using OblaRo.Utils;
using OblaRo.Windows.Win32;
using SystemInformation = System.Windows.Forms.SystemInformation;

namespace OblaRo.Services
{

    [ServiceRegistration(ServiceInstanceScope.Singleton, typeof(IWindowsSystemInfo), typeof(ISystemInfo))]
    public class WindowsSystemInfo : WindowsSystemInfoBase, IWindowsSystemInfo
    {
        /// <summary>
        /// GenerateHardwareFingerprint is static because it runs inside the base constructor call,
        /// before this instance's fields are assigned.
        /// </summary>
        public WindowsSystemInfo(
            Func<PrintQueue, bool, IWindowsPrinter> printerFactory,
            Lazy<IPrintContext> printContext,
            Lazy<IOblaRoContext> oblaRoContext
        ) : base(GenerateHardwareFingerprint(), oblaRoContext)
        {
            _printContext = printContext;
            _printerFactory = printerFactory;
        }

        readonly Func<PrintQueue, bool, IWindowsPrinter> _printerFactory;
        private readonly Lazy<IPrintContext> _printContext;
        /// <summary>
        /// Printer cache; it stays empty until an enumeration returns at least one printer, so an
        /// empty or failed result causes a fresh enumeration on the next request.
        /// </summary>
        IReadOnlyList<IWindowsPrinter> _printers = Array.Empty<IWindowsPrinter>();
        IPrintContext PrintContext => _printContext.Value;

        public IReadOnlyObservableList<IWindowsDisplay> Displays => DisplaysInternal;

        /// <summary>
        /// Counts physical cores as the number of RelationProcessorCore records that
        /// GetLogicalProcessorInformationEx returns; the logical count still comes from
        /// Environment.ProcessorCount.
        /// </summary>
        public override void RefreshProcessor()
        {
            // Base implementation just updates the Environment.ProcessorCount.
            // Some systems have wacky NUMA configurations, and for those cases
            // we want to make a more usefull report of physical core and logical
            // processor counts.
#pragma warning disable IDE0025 // Use expression body for property
            {
                // With system info suppressed, only the base count is used and no native call is
                // made.
                if (Globals.SuppressSystemInfo)
                {
                    base.RefreshProcessor();
                    return;
                }

                var physicalCoreCount = 0;
                var bufSize = 0;

                // Call the function once to get the required buffer size
                Kernel32.GetLogicalProcessorInformationEx(Kernel32.LOGICAL_PROCESSOR_RELATIONSHIP.RelationAll,
                                                           IntPtr.Zero,
                                                           ref bufSize);

                // The sizing call is expected to fail and report the needed size; a size of 0 or a
                // last error of 0 means that handshake did not happen, and 87 is the Win32 code
                // for an invalid parameter.
                var lastError = Marshal.GetLastWin32Error();
                if (bufSize == 0 || lastError == 0)
                {
                    throw new Win32Exception(lastError == 0 ? 87 : lastError); // invalid argument.
                }

                // Allocate the required buffer
                var buffer = Marshal.AllocHGlobal(bufSize);

                try
                {
                    // Call the function again to get the information
                    if (!Kernel32.GetLogicalProcessorInformationEx(Kernel32.LOGICAL_PROCESSOR_RELATIONSHIP.RelationAll,
                                                                   buffer,
                                                                   ref bufSize))
                    {
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    }

                    // Parse the buffer to get the CPU information
                    var ptr = buffer;
                    // Records have variable length, so the walk advances by each record's own Size
                    // field until it reaches the byte count the second call wrote back into
                    // bufSize.
                    var end = buffer + bufSize;
                    while (ptr.ToInt64() < end.ToInt64())
                    {
                        var info = Marshal.PtrToStructure<Kernel32.SYSTEM_LOGICAL_PROCESSOR_INFORMATION_EX>(ptr);
                        
                        if (info.Relationship == Kernel32.LOGICAL_PROCESSOR_RELATIONSHIP.RelationProcessorCore)
                        {
                            physicalCoreCount++;
                        }

                        ptr += info.Size;
                    }
                }
                finally
                {
                    // Free the buffer
                    Marshal.FreeHGlobal(buffer);
                }

                // Example: a machine with 8 RelationProcessorCore records and hyperthreading
                // reports 8 physical and 16 logical cores.
                Processors = new ProcessorInfo()
                {
                    PhysicalCoreCount = physicalCoreCount,
                    LogicalCoreCount = Environment.ProcessorCount,
                };
            }
#pragma warning restore IDE0025
        }

        Task<IReadOnlyList<IWindowsPrinter>> IWindowsSystemInfo.GetPrinters(CancellationToken token)
        {
            return GetPrintersInternal(token);
        }

        /// <summary>
        /// Widens the Windows printer list to IPrinter for callers of the platform-neutral
        /// interface.
        /// </summary>
        public override async Task<IReadOnlyList<IPrinter>> GetPrinters(CancellationToken token = default)
        {
            return await GetPrintersInternal(token);
        }

        /// <summary>
        /// Returns the cached list at once when it has entries; otherwise it enumerates on the
        /// print dispatcher so the caller's thread is not blocked.
        /// </summary>
        Task<IReadOnlyList<IWindowsPrinter>> GetPrintersInternal(CancellationToken token)
        {
            // if we already have them, just return them
            if (_printers.Count > 0)
            {
                return Task.FromResult<IReadOnlyList<IWindowsPrinter>>(_printers);
            }
            
            // we have to enumerate them all, which blocks the current thread, so
            // we run it on the print dispatcher
            return PrintContext.Dispatcher
                .InvokeAsyncChecked<IReadOnlyList<IWindowsPrinter>>(() => 
                {
                    try
                    {
                        // enumerate the print server
                        var server = new PrintServer();
                        // Both local queues and connected network queues are listed.
                        var queues = server.GetPrintQueues(new[] {
                            EnumeratedPrintQueueTypes.Local, 
                            EnumeratedPrintQueueTypes.Connections });
                        var defaultQueue = LocalPrintServer.GetDefaultPrintQueue();

                        // create the derived type to wrap each queue and return the list
                        var result = queues.Select(p => {
                            // A queue is flagged as default when its name matches the default
                            // queue; with no default queue, none is flagged.
                            return _printerFactory(p, p.Name == defaultQueue?.Name);
                        }).ToList();
                        // The cache is written on the print dispatcher thread, even when the list
                        // is empty.
                        _printers = result;
                        return result;
                    }
                    catch (Exception ex)
                    {
                        Log.Warning("Failed to enumerate printers.", LogAspect.General, ex.ToString());
                        // A failure yields an empty list rather than a fault, which also leaves
                        // the cache empty so a later call tries again.
                        return Array.Empty<IWindowsPrinter>();
                    }
                }, token);
        }

        /// <summary>
        /// Sealed so the order stays fixed: invalidate caches, run the base refresh, then read make
        /// and model, all on the main thread.
        /// </summary>
        public sealed override Task Refresh(SystemInfoRefreshFlags flags)
        {
            return OblaRoContext.MainThreadDispatcher.InvokeAsyncChecked(
                async () =>
                {
                    // invalidate the display/output lists
                    WindowsAudioOutput.Invalidate();
                    // Invalidating first makes later reads of the display and audio lists inside
                    // the base refresh enumerate the hardware again.
                    WindowsDisplay.Invalidate();
                    
                    await base.Refresh(flags);
                    await RefreshMakeAndModel();
                }
            );
        }

        public override void RefreshPlatformName()
        {
            PlatformName = LoadPlatformName();
        }

        public override void RefreshFileManagerName()
        {
            FileManagerName = "Windows File Explorer";
        }

        /// <summary>
        /// Combines the process working set, GlobalMemoryStatusEx and the installed RAM size; any
        /// value whose call fails stays at 0.
        /// </summary>
        public override void RefreshMemoryUsage()
        {
            if (Globals.SuppressSystemInfo) return;

            var memStatus = new Kernel32.MEMORYSTATUSEX();
            var totalInstalledKb = 0L;
            var freePhysical = ByteSize.FromBits(0);
            var freeVirtual = ByteSize.FromBits(0);
            var usedPhysical = ByteSize.FromBits(0);
            var usedPercent = 0.0f;

            if (Kernel32.GetPhysicallyInstalledSystemMemory(out var totalIntialKb))
            {
                totalInstalledKb = totalIntialKb;
            }

            // AppUsage is this process's working set, not the system-wide figure.
            var usedBytes = Process.GetCurrentProcess().WorkingSet64;
            var usedMemory = new ByteSize(usedBytes);

            if (Kernel32.GlobalMemoryStatusEx(memStatus))
            {
                // dwMemoryLoad is a whole percentage, so a load of 25 gives 0.25 and FreePercent
                // becomes 0.75.
                usedPercent = (float)memStatus.dwMemoryLoad / 100.0f;
                var freePhysicalBytes = memStatus.ullAvailPhys;
                freePhysical = new ByteSize(freePhysicalBytes);
                freeVirtual = new ByteSize(memStatus.ullAvailVirtual);
                // Used physical memory is estimated from the load percentage; for example, 0.25 of
                // 16,777,216 KB installed gives 4,194,304 KB.
                usedPhysical = ByteSize.FromKilobytes(usedPercent * totalInstalledKb);
            }

            // The installed size is read again here for the Installed value; the estimate above
            // used the figure from the first read.
            if (Kernel32.GetPhysicallyInstalledSystemMemory(out var totalKb))
            {
                totalInstalledKb = totalKb;
            }

            Memory = new SystemMemoryInfo()
            {
                AppUsage = usedMemory,
                Installed = ByteSize.FromKilobytes(totalInstalledKb),
                FreePhysical = freePhysical,
                FreeVirtual = freeVirtual,
                UsedPhysical = usedPhysical,
                UsedPercent = usedPercent,
                FreePercent = 1f - usedPercent
            };
        }

        /// <summary>
        /// RenderCapability.Tier keeps the tier in its high word, so shifting right by 16 turns
        /// 0x00020000 into tier 2.
        /// </summary>
        public override void RefreshGpuAccelerationStatus()
        {
            if (Globals.SuppressSystemInfo) return;

            // determine hardware tier
            var gpuTier = RenderCapability.Tier >> 16;

            // determine overall render mode
            if (RenderOptions.ProcessRenderMode == System.Windows.Interop.RenderMode.SoftwareOnly)
            {
                // When software-only rendering is forced, any tier above 0 means the hardware
                // could accelerate but that acceleration is switched off.
                GpuAccelerationStatus = gpuTier == 0 ?
                    GpuAccelerationStatus.NotSupported :
                    GpuAccelerationStatus.SupportedButDisabled;
            }
            else
            {
                // Tiers above 2 are reported as Unknown.
                GpuAccelerationStatus = gpuTier switch
                {
                    0 => GpuAccelerationStatus.NotSupported,
                    1 => GpuAccelerationStatus.SupportedAndPartiallyEnabled,
                    2 => GpuAccelerationStatus.SupportedAndFullyEnabled,
                    _ => GpuAccelerationStatus.Unknown,
                };
            }
        }

        /// <summary>
        /// Produces a 32-character hex MD5 digest of the system volume's serial number, with a
        /// fixed hashed string as the fallback when no serial is available.
        /// </summary>
        static string GenerateHardwareFingerprint()
        {
            var diskId = string.Empty;
            if (TryGetDiskSerialNumber(Environment.SystemDirectory, out var serial))
            {
                // The serial is hashed as its 8-digit hex text, so the fingerprint changes when
                // the volume serial changes, for example after reformatting.
                diskId = CryptoHelper.Hash_MD5(serial).ToHex();
            }

            // The fallback also covers suppressed system info, because TryGetDiskSerialNumber then
            // reports failure.
            if (string.IsNullOrWhiteSpace(diskId))
            {
                // stick some potentially unique string hashed using MD5
                diskId = CryptoHelper.Hash_MD5("i love to eat peanut butter").ToHex();
            }

            return diskId;
        }

        public override void RefreshUiSettings()
        {
            base.RefreshUiSettings();

            // Copies the Windows double-click rectangle and interval, the latter in milliseconds,
            // into the platform-neutral properties set by the base.
            var dcsize = SystemInformation.DoubleClickSize;
            DoubleClickSize = new Size(dcsize.Width, dcsize.Height);

            var dctime = SystemInformation.DoubleClickTime;
            DoubleClickTime = TimeSpan.FromMilliseconds(dctime);
        }

        /// <summary>
        /// Reads the volume serial of the volume holding the given path; it returns false when
        /// system info is suppressed or GetVolumeInformation returns 0.
        /// </summary>
        static bool TryGetDiskSerialNumber(string path, out string serialNumber)
        {
            if (Globals.SuppressSystemInfo)
            {
                serialNumber = string.Empty;
                return false;
            }
           
            serialNumber = string.Empty;

            uint serialNum = 0, maxCompLen = 0, flags = 0;
            var volNameBuff = new StringBuilder(256);
            var sysNameBuff = new StringBuilder(256);

            if (Kernel32.GetVolumeInformation(
                path, volNameBuff, (uint)volNameBuff.Capacity,
                    ref serialNum, ref maxCompLen, ref flags,
                    sysNameBuff, (uint)sysNameBuff.Capacity) == 0)
            {
                return false;
            }

            // Formatted as 8 uppercase hex digits, for example 0x1A2B3C4D gives "1A2B3C4D"; a
            // serial of 0 still gives "00000000", so this check does not reject it.
            serialNumber = serialNum.ToString("X8");
            if (string.IsNullOrWhiteSpace(serialNumber))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Posts the work to the main thread and returns without waiting for it, so the display
        /// list updates after this method has already returned.
        /// </summary>
        public override void RefreshDisplays()
        {
            // run the display refresh on the main thread
            OblaRoContext.MainThreadDispatcher.InvokeAsyncChecked(() =>
            {
                IReadOnlyArray<IWindowsDisplay> all = ReadOnlyArray<IWindowsDisplay>.Empty;
                var count = 0;
                try
                {
                    // The old count is taken before invalidation so that the log can report how
                    // many displays were added or removed.
                    count = DisplaysInternal.Count;
                    WindowsDisplay.Invalidate();
                    all = WindowsDisplay.AllDisplays;
                }
                catch (Exception ex)
                {
                    Log.Warning($"Error enumerating displays: {ex}", LogAspect.Displays);
                }

                // An empty or failed enumeration leaves the existing display list untouched.
                if (all.Count == 0)
                {
                    Log.Warning("Found zero displays!", LogAspect.Displays);
                    return;
                }

                // Log if something changed
                var oldCount = count;
                var newCount = all.Count;
                // For example, going from 2 displays to 3 logs "Display settings changed (added
                // 1)".
                var message = oldCount > newCount ? $" (removed {oldCount - newCount})" :
                              oldCount < newCount ? $" (added {newCount - oldCount})" : "";
                Log.Info("Display settings changed" + message, LogAspect.Displays);

                // The list is cleared and refilled inside the scope returned by
                // BeginNotifySuspensionScope.
                using (DisplaysInternal.BeginNotifySuspensionScope(false))
                {
                    DisplaysInternal.Clear();
                    DisplaysInternal.SetItems(all);
                }
            }).HandleFaulted();
        }


        /// <summary>
        /// Builds one adapter per Win32_VideoController row; a timeout or error keeps any adapters
        /// already read, and the list is always replaced, even when empty.
        /// </summary>
        public override async Task RefreshDisplayAdapters()
        {
            if (Globals.SuppressSystemInfo) return;

            var adapters = new List<IDisplayAdapter>();

            try
            {
                // execute query asynchronously w/ 5 second time-out.
                using (var collection = await QueryWmiAsync("SELECT * FROM Win32_VideoController"))
                {
                    foreach (var obj in collection)
                    {
                        // A missing AdapterRAM value gives 0 bytes; a value long.Parse cannot read
                        // ends the loop through the catch below.
                        var vidMemBytes = obj["AdapterRAM"]?.ToString();

                        var adapter = new DisplayAdapter
                        {
                            Name = obj["Name"]?.ToString(),                 // e.g. "Integrated Radeon HD Graphics"
                            VideoMemory = vidMemBytes == null ? ByteSize
                                .FromBytes(0d) : ByteSize
                                .FromBytes(long.Parse(vidMemBytes)),
                            DriverVersion = obj["DriverVersion"]?.ToString() // e.g. "30.0.11027.6"
                        };

                        adapters.Add(adapter);
                    }
                }
            }
            catch
            {
                // ignore
            }

            DisplayAdaptersInternal.SetItems(adapters.AsReadOnlyArray());
        }

        /// <summary>
        /// Reads the ProgId of the user's http handler and maps known values to a display name;
        /// WebBrowserName is always set in the finally block, falling back to "Browser".
        /// </summary>
        public override void RefreshBrowserName()
        {
            var result = "Browser";
            try
            {
                if (Globals.SuppressSystemInfo) return;

                // Look up default web-browser in the Registry
                using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\http\UserChoice"))
                {
                    var valueObj = key?.GetValue("Progid");
                    // A missing key or value returns early, and the finally block still applies
                    // the "Browser" default.
                    if (valueObj == null) { return; }

                    switch (valueObj.ToString())
                    {
                        // Returning from inside the try still runs the finally block, so the
                        // result chosen here is the one that gets stored.
                        case "IE.HTTP": result = "Internet Explorer"; return;
                        case "FirefoxURL": result = "Firefox"; return;
                        case "ChromeHTML": result = "Google Chrome"; return;
                        case "OperaStable": result = "Opera"; return;
                        case "SafariHTML": result = "Safari"; return;
                        case "AppXq0fevzme2pys62n3e0fbqa7peapykr8v": result = "Microsoft Edge"; break;
                        default: break;
                    }
                }
            }
            catch (Exception)
            {
                Log.Info("Unable to detect default browser.", LogAspect.SystemInfo);
            }
            finally
            {
                WebBrowserName = result;
            }
        }

        /// <summary>
        /// Reads Win32_ComputerSystem; placeholder values reported by the firmware are skipped, and
        /// anything still blank at the end becomes "Unknown".
        /// </summary>
        protected async Task RefreshMakeAndModel()
        {
            if (Globals.SuppressSystemInfo)
            {
                Manufacturer = "Unknown";
                Model = "Unknown";
                return;
            }

            try
            {
                // execute query asynchronously w/ 5 second time-out.
                using (var collection = await QueryWmiAsync("SELECT Manufacturer, Model FROM Win32_ComputerSystem"))
                {
                    // If several rows come back, values from the last row overwrite earlier ones.
                    if (collection.Count != 0)
                    {
                        foreach (var obj in collection)
                        {
                            var man = obj["Manufacturer"]?.ToString(); // e.g. 'Gateway', 'Dell', 'Lenovo', 'HP', etc.
                            var mod = obj["Model"]?.ToString();        // e.g. 'HP Pavilion DM4 Notebook PC'

                            // ignore OEM defaults, it's useless
                            if (!string.Equals(man, "System manufacturer", StringComparison.OrdinalIgnoreCase))
                            {
                                // A null manufacturer passes the placeholder check and is stored,
                                // then replaced with "Unknown" by the check below.
                                Manufacturer = man!;
                            }
                            if (!string.Equals(mod, "System Product Name", StringComparison.OrdinalIgnoreCase))
                            {
                                Model = mod!;
                            }
                        }
                    }
                }
            }
            catch
            {
                // ignore
            }

            // This also covers a timed-out or failed query, which the empty catch above swallows.
            if (string.IsNullOrWhiteSpace(Manufacturer))
            {
                Manufacturer = "Unknown";
            }
            
            if (string.IsNullOrWhiteSpace(Model))
            {
                Model = "Unknown";
            }
        }

        /// <summary>
        /// Keeps the previously known name, or "Unknown", when the registry lookup fails.
        /// </summary>
        protected string LoadPlatformName()
        {
            // attempt to read information from registry
            if (TryLoadPlatformNameFromRegistry(out var platformName))
            {
                return platformName;
            }

            // default fallback to whatever
            return PlatformName ?? "Unknown";
        }

        /// <summary>
        /// Builds a name such as "Windows 11 Pro 23H2, Build 22631 64-bit" from Kernel32.dll's file
        /// version and the CurrentVersion registry key; any exception is logged and reported as
        /// false.
        /// </summary>
        static bool TryLoadPlatformNameFromRegistry(out string platformName)
        {
            if (Globals.SuppressSystemInfo)
            {
                platformName = string.Empty;
                return false;
            }

            platformName = "";

            try
            {
                // The build number comes from Kernel32.dll's product version, because Windows 11
                // is identified here by major version 10 with build 22000 or higher.
                var kernelInfo = FileVersionInfo.GetVersionInfo(Path.Combine(Environment.SystemDirectory, "Kernel32.dll"));
                // The 64-bit registry view makes a 32-bit process read the native key rather than
                // the redirected one.
                using (var x64view = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {
                    using (var view = x64view.OpenSubKey(@"Software\Microsoft\Windows NT\CurrentVersion", false))
                    {
                        // major win10 version is the editionid
                        if (kernelInfo.ProductMajorPart == 10 && kernelInfo.ProductBuildPart >= 22000)
                        {
                            // On Windows 11 the name is built from a fixed prefix plus EditionID.
                            platformName = @"Windows 11";

                            var editionObj = view.GetValue("EditionID");
                            if (editionObj is string)
                            {
                                platformName += " " + editionObj;
                            }
                        }
                        // other platforms use 'productname'
                        // and win10 prior u-r's 12 just uses this too
                        else
                        {
                            // Any other version uses the ProductName value as stored.
                            platformName = view?.GetValue("ProductName") as string ?? string.Empty;
                        }

                        // use BEST shown release information either version, release id or... ugh
                        var releaseIdObj = view.GetValue("ReleaseId");
                        var displayVerObj = view.GetValue("DisplayVersion");
                        // DisplayVersion is preferred; ReleaseId is used only when DisplayVersion
                        // is absent.
                        if (displayVerObj is string)
                        {
                            platformName += " " + displayVerObj;
                        }
                        else if (releaseIdObj is string)
                        {
                            platformName += " " + releaseIdObj;
                        }

                        // This allows for more sorting consistency
                        platformName = platformName?
                            .Replace("Professional", "Pro") ?? string.Empty;

                        // Include build number in name (because it provides important info)
                        platformName += ", Build " + kernelInfo.ProductBuildPart;

                        // determine if OS is 32/64 bit (append at end because apparently MSFT can't be bothered to store all this info anymore)
                        platformName += Environment.Is64BitOperatingSystem ? @" 64-bit" : @" 32-bit";

                        // Example of the full build: EditionID "Professional", DisplayVersion
                        // "23H2" and build 22631 on a 64-bit OS give "Windows 11 Pro 23H2, Build
                        // 22631 64-bit".
                        return true;
                    }
                }

            }
            catch (Exception ex)
            {
                Log.Info($"Failed to retrieve platform info: {ex.Message}", LogAspect.SystemInfo);
            }
            return false;
        }

        /// <summary>
        /// Runs a blocking WMI query on a worker task and waits up to timeoutMs (5000 by default);
        /// the caller gets either the results, the task's own exception, or a TimeoutException.
        /// </summary>
        static async Task<ManagementObjectCollection> QueryWmiAsync(string query, int timeoutMs = 5000)
        {
            using var cts = new CancellationTokenSource();

            // wrap the blocking Get() call so exceptions are captured in the Task
            var task = Task.Run(() =>
            {
                try
                {
                    using var searcher = new ManagementObjectSearcher(query);
                    var results = searcher.Get();
                    // Reading Count forces the query to run inside this try block, so a WMI
                    // failure surfaces here and not later during enumeration by the caller.
                    _ = results.Count; // force enumeration early to catch errors immediately
                    return results;
                }
                catch (ManagementException)
                {
                    // WMI errors are rethrown as OperationCanceledException, so callers see a
                    // cancellation rather than a ManagementException.
                    throw new OperationCanceledException();
                }
            }, cts.Token);
            task.HandleFaulted();

            // Whichever task finishes first decides the outcome; on timeout the worker task is
            // abandoned, not stopped.
            if (await Task.WhenAny(task, Task.Delay(timeoutMs, cts.Token)) == task)
            {
                return await task; // propagates resulted or faulted exception here
            }

            Log.Info($"WMI query timed out: {query}", LogAspect.SystemInfo);
            // Both callers in this class catch every exception, so a timeout leaves their defaults
            // in place.
            throw new TimeoutException($"WMI query timed out after {timeoutMs}ms: {query}");
        }
    }
}
