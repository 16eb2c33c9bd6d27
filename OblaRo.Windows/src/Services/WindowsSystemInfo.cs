/*
 * Gathers Windows-specific machine information and publishes it through the observable lists and
 * properties inherited from WindowsSystemInfoBase and SystemInfo. Refresh moves onto the
 * main-thread dispatcher, invalidates the display and audio-output state, hands the flags to the
 * base refresh and then reads make and model over WMI. The individual Refresh methods read from
 * Win32 calls, WPF, WMI, the registry and the print spooler, and most log or swallow their errors
 * and leave a fallback value. Display enumeration runs on the main dispatcher and printer
 * enumeration on the print context's dispatcher, which is resolved lazily on first use.
 */
using System;
using System.Printing;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Win32;

using System.Management;
using System.Diagnostics;
using System.Text;
using System.Threading.Tasks;
using Humanizer.Bytes;
using OblaRo.Collections;
using OblaRo.Devices;
using OblaRo.Extensions;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.Utils;
using GpuAccelerationStatus = OblaRo.Services.GpuAccelerationStatus;
using Kernel32 = OblaRo.Windows.Win32.Kernel32;

namespace OblaRo.Windows.Services
{
    [ServiceRegistration(ServiceInstanceScope.Singleton, typeof(IWindowsSystemInfo), typeof(ISystemInfo))]
    public class WindowsSystemInfo : WindowsSystemInfoBase, IWindowsSystemInfo, INotifyPropertyChanged
    {
        /// <summary>
        /// Builds a printer wrapper from a print queue; the bool tells it whether that queue is the
        /// system default.
        /// </summary>
        private readonly    Func<PrintQueue, bool, OblaRo.Windows.Devices.IWindowsPrinter>   _printerFactory;
        /// <summary>
        /// Deferred so the print context, and with it its dispatcher, is only resolved when
        /// printers are first refreshed.
        /// </summary>
        private readonly    Lazy<IPrintContext>                                     _printContext;
        private IPrintContext                                                       PrintContext    => _printContext.Value;

        /// <summary>
        /// These hide the base properties to expose the same backing lists with Windows device
        /// types, so callers holding this class get IWindowsAudioOutput and the like without
        /// casting.
        /// </summary>
        public new IReadOnlyObservableList<OblaRo.Windows.Devices.IWindowsAudioOutput> AudioOutputs    => AudioOutputsInternal;

        public new IReadOnlyObservableList<OblaRo.Windows.Devices.IWindowsDisplay> Displays           => DisplaysInternal;

        public new IReadOnlyObservableList<OblaRo.Windows.Devices.IWindowsPrinter> Printers           => PrintersInternal;

        public WindowsSystemInfo(
            Func<PrintQueue, bool, OblaRo.Windows.Devices.IWindowsPrinter> printerFactory,
            Lazy<IPrintContext> printContext,
            Lazy<IOblaRoContext> oblaRoContext)
            : base(oblaRoContext)
        {
            _printContext = printContext;
            _printerFactory = printerFactory;
        }

        /// <summary>
        /// Runs entirely on the main-thread dispatcher and returns that call's task. The static
        /// WindowsAudioOutput and WindowsDisplay state is invalidated before base.Refresh, so any
        /// device refresh the flags trigger runs after the invalidation; make and model are
        /// refreshed last.
        /// </summary>
        public sealed override Task Refresh(SystemInfoRefreshFlags flags)
        {
            return OblaRoContext.MainThreadDispatcher.InvokeAsync(() =>
            {
                Devices.WindowsAudioOutput.Invalidate();
                Devices.WindowsDisplay.Invalidate();

                base.Refresh(flags);

                RefreshMakeAndModel();
            });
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
        /// Fills installed, process, free and used memory figures. MemoryUsedPhysical is not read
        /// directly but derived from the load percentage and the installed size: a load of 42 on
        /// 16,777,216 KB installed gives 0.42 x 16,777,216, about 7,046,431 KB.
        /// </summary>
        public override void RefreshMemoryUsage()
        {
            var memStatus = new Win32.Kernel32.MEMORYSTATUSEX();

            if (Win32.Kernel32.GetPhysicallyInstalledSystemMemory(out long kbInstalled))
            {
                this.MemoryInstalled = ByteSize.FromKilobytes(kbInstalled);
            }

            // The current process's working set is reported as the app's memory use.
            var processMemory = Process.GetCurrentProcess();

            this.AppMemoryUsed = new ByteSize(processMemory.WorkingSet64);

            // dwMemoryLoad is a whole percentage from 0 to 100, so dividing by 100 turns it into
            // the 0 to 1 fraction stored in MemoryUsedPercent.
            if (Win32.Kernel32.GlobalMemoryStatusEx(memStatus))
            {
                var usedPercent = ((float)memStatus.dwMemoryLoad / 100.0F);
                var freePhysical = memStatus.ullAvailPhys;

                this.MemoryUsedPercent = usedPercent;
                this.MemoryFreePhysical = new ByteSize(freePhysical);
                this.MemoryFreeVirtual = new ByteSize(memStatus.ullAvailVirtual);
                this.MemoryUsedPhysical = ByteSize.FromKilobytes(usedPercent * kbInstalled);
            }

            if (Win32.Kernel32.GetPhysicallyInstalledSystemMemory(out long _kbInstalled))
            {
                this.MemoryInstalled = ByteSize.FromKilobytes(_kbInstalled);
            }
        }

        public override void RefreshGpuAccelerationStatus()
        {
            // RenderCapability.Tier keeps the rendering tier in its high 16 bits, so shifting
            // right by 16 yields 0, 1 or 2; for example 0x00020000 becomes 2 and maps to Full.
            var tier = System.Windows.Media.RenderCapability.Tier >> 16;
            var isSoftwareRendering = System.Windows.Media.RenderOptions.ProcessRenderMode == System.Windows.Interop.RenderMode.SoftwareOnly;

            // When the process is forced to software-only rendering, the hardware tier no longer
            // says what is in use: tier 0 still means Disabled, but any higher tier reports
            // Unknown rather than Basic or Full.
            if (isSoftwareRendering)
            {
                this.GpuAccelerationStatus = (tier == 0) ? GpuAccelerationStatus.Disabled : GpuAccelerationStatus.Unknown;
                return;
            }

            // Tiers above 2 map to Unknown.
            switch (tier)
            {
                case 0: this.GpuAccelerationStatus = GpuAccelerationStatus.Disabled; break;
                case 1: this.GpuAccelerationStatus = GpuAccelerationStatus.Basic; break;
                case 2: this.GpuAccelerationStatus = GpuAccelerationStatus.Full; break;
                default: this.GpuAccelerationStatus = GpuAccelerationStatus.Unknown; break;
            }
        }

        /// <summary>
        /// Collects the Source string of every WPF system font family and replaces the font list
        /// with them in one SetItems call.
        /// </summary>
        public override void RefreshFontFamilies()
        {
            var fonts = new List<string>();

            foreach (var familySource in System.Windows.Media.Fonts.SystemFontFamilies)
            {
                fonts.Add(familySource.Source);
            }

            FontFamiliesInternal.SetItems(ReadOnlyArray.AsReadOnlyArray(fonts));
        }

        /// <summary>
        /// The fingerprint is the hex MD5 of the system volume's serial number. When no serial can
        /// be read, a constant phrase is hashed instead, so every such machine ends up with the
        /// same fingerprint and the property is never empty.
        /// </summary>
        public override void RefreshHardwareFingerprint()
        {
            string result = string.Empty;

            if (TryGetDiskSerialNumber(Environment.SystemDirectory, out var serialNumber))
            {
                result = CryptoHelper.Hash_MD5(serialNumber).ToHex();
            }

            if (string.IsNullOrWhiteSpace(result))
            {
                result = CryptoHelper.Hash_MD5("i love to eat peanut butter").ToHex();
            }

            HardwareFingerprint = result;
        }

        /// <summary>
        /// Reads the serial of the volume holding path through GetVolumeInformation; the
        /// volume-name and file-system-name buffers, 256 characters each, are required by the call
        /// but discarded. Success is taken as a return of exactly 1. The serial is formatted as
        /// eight uppercase hex digits, so 0x1A2B3C4D becomes 1A2B3C4D and even a zero serial yields
        /// 00000000 and counts as found.
        /// </summary>
        private bool TryGetDiskSerialNumber(string path, out string serialNumber)
        {
            serialNumber = null;

            uint serialNum = 0;
            uint maxCompLen = 0;
            uint flags = 0;

            StringBuilder ign0 = new StringBuilder(256);
            StringBuilder ign1 = new StringBuilder(256);

            if (Kernel32.GetVolumeInformation(path, ign0, (uint)ign0.Capacity, ref serialNum, ref maxCompLen, ref flags, ign1, (uint)ign1.Capacity) == 1)
            {
                serialNumber = serialNum.ToString("X8");
            }

            if (string.IsNullOrWhiteSpace(serialNumber))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Re-enumerates displays on the main-thread dispatcher and swaps them into
        /// DisplaysInternal. Faults of the dispatched task are passed to HandleFaulted under
        /// LogAspect.Displays rather than reaching the caller.
        /// </summary>
        public override void RefreshDisplays()
        {
            OblaRoContext.MainThreadDispatcher
                .InvokeAsyncChecked(
                    () =>
                    {
                        IReadOnlyArray<OblaRo.Windows.Devices.IWindowsDisplay> displays = ReadOnlyArray<OblaRo.Windows.Devices.IWindowsDisplay>.Empty;

                        int oldCount = 0;

                        // Enumeration errors are logged and leave displays empty, which the next
                        // check turns into an early return.
                        try
                        {
                            oldCount = DisplaysInternal.Count;

                            Devices.WindowsDisplay.Invalidate();

                            displays = OblaRo.Windows.Devices.WindowsDisplay.AllDisplays;
                        }
                        catch (Exception ex)
                        {
                            Log.Warning($"Error enumerating displays: {ex}", LogAspect.System);
                        }

                        // An empty result, whether from an error or from enumeration itself,
                        // leaves the existing list untouched rather than clearing it.
                        if (displays.Count == 0)
                        {
                            Log.Warning("Found zero displays!", LogAspect.System);
                            return;
                        }

                        int curCount = displays.Count;
                        // The suffix reports the count change: 3 displays before and 2 now gives
                        // (removed 1); equal counts give no suffix, though the message is still
                        // logged.
                        string msgSuffix =
                            oldCount > curCount ? $" (removed {oldCount - curCount})" :
                            oldCount < curCount ? $" (added {curCount - oldCount})" :
                            "";
                        
                        Log.Info($"Display settings changed" + msgSuffix, LogAspect.System);

                        // Clear and SetItems both run while the scope from
                        // BeginNotifySuspensionScope is open, and the scope is disposed only after
                        // both.
                        using (DisplaysInternal.BeginNotifySuspensionScope())
                        {
                            DisplaysInternal.Clear();

                            DisplaysInternal.SetItems(displays);
                        }
                    })
                .HandleFaulted(LogAspect.Displays);
        }

        /// <summary>
        /// Queries Win32_VideoController over WMI for each adapter's name, memory and driver
        /// version. AdapterRAM is a byte count; when it is missing, memory is recorded as zero
        /// bytes. Any exception is discarded, and whatever adapters were read before it are still
        /// published.
        /// </summary>
        public override void RefreshDisplayAdapters()
        {
            var adapters = new List<IDisplayAdapter>();

            try
            {
                using (var searcher = new ManagementObjectSearcher("select * from Win32_VideoController"))
                {
                    foreach (var vid in searcher.Get())
                    {
                        var strVideoMemory = vid["AdapterRAM"]?.ToString();

                        var displayAdapter = new OblaRo.Devices.DisplayAdapter
                        {
                            Name = vid["Name"]?.ToString(),
                            VideoMemory = (strVideoMemory == null) ? ByteSize.FromBytes(0) : ByteSize.FromBytes(long.Parse(strVideoMemory)),
                            DriverVersion = vid["DriverVersion"]?.ToString()
                        };

                        adapters.Add(displayAdapter);
                    }
                }
            }
            catch
            {
            }

            DisplayAdaptersInternal.SetItems(adapters.AsReadOnlyArray());
        }

        /// <summary>
        /// Enumerates local print queues on the print context's dispatcher. Each queue is wrapped
        /// by the factory and flagged as default when its name equals the default queue's; with no
        /// default queue, the null-conditional makes every flag false. The Select is lazy, so the
        /// factory runs inside ToReadOnly and its exceptions are caught and logged with the rest.
        /// </summary>
        public override void RefreshPrinters()
        {
            this.PrintContext.Dispatcher.InvokeChecked(() =>
            {
                try
                {
                    var printServer = new LocalPrintServer();
                    var printQueues = printServer.GetPrintQueues();
                    var defaultQueue = LocalPrintServer.GetDefaultPrintQueue();

                    var windowsPrinters = printQueues.Select(p => this._printerFactory(p, p.Name == defaultQueue?.Name));

                    PrintersInternal.SetItems(windowsPrinters.ToReadOnly());
                }
                catch (Exception x)
                {
                    Log.Warning("Failed to enumerate printers.", LogAspect.System, exception: x.ToString());
                }
            });
        }

        /// <summary>
        /// Maps the ProgId of the current user's http UserChoice association to a display name.
        /// Unrecognised ProgIds, a missing key or value, and read errors all leave the generic
        /// name; the finally block assigns WebBrowserName on every path, including the early return
        /// inside the using block.
        /// </summary>
        public override void RefreshBrowserName()
        {
            var browserName = "Browser";

            try
            {
                using (var defaults = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\http\UserChoice"))
                {
                    var type = defaults?.GetValue("Progid");

                    if (type == null)
                        return;

                    switch (type.ToString())
                    {
                        case "IE.HTTP": browserName = "Internet Explorer"; break;
                        case "FirefoxURL": browserName = "Firefox"; break;
                        case "ChromeHTML": browserName = "Google Chrome"; break;
                        case "OperaStable": browserName = "Opera"; break;
                        case "SafariHTML": browserName = "Safari"; break;
                        case "AppXq0fevzme2pys62n3e0fbqa7peapykr8v": browserName = "Microsoft Edge"; break;
                    }
                }
            }
            catch (Exception)
            {
                Log.Info("Unable to detect default browser.", LogAspect.System);
            }
            finally
            {
                WebBrowserName = browserName;
            }
        }

        /// <summary>
        /// Replaces the audio-output list with the current set from
        /// WindowsAudioOutput.AllAudioOutputs, with Clear and SetItems inside one
        /// BeginNotifySuspensionScope scope as in RefreshDisplays.
        /// </summary>
        public override void RefreshAudioOutputs()
        {
            var audioOutputs = OblaRo.Windows.Devices.WindowsAudioOutput.AllAudioOutputs;

            using (AudioOutputsInternal.BeginNotifySuspensionScope())
            {
                AudioOutputsInternal.Clear();

                AudioOutputsInternal.SetItems(audioOutputs);
            }
        }

        /// <summary>
        /// Reads Manufacturer and Model from WMI Win32_ComputerSystem, ignoring the placeholder
        /// strings System manufacturer and System Product Name, compared case-insensitively. If
        /// several instances exist, the last one's accepted values win. Failures are swallowed, and
        /// any value still null or whitespace afterwards becomes Unknown.
        /// </summary>
        protected void RefreshMakeAndModel()
        {
            try
            {
                using (var managementClass = new ManagementClass("Win32_ComputerSystem"))
                {
                    var managementCollection = managementClass.GetInstances();

                    if (managementCollection.Count == 0)
                        return;

                    foreach (var baseObject in managementClass.GetInstances())
                    {
                        var manufacturer = baseObject["Manufacturer"]?.ToString();
                        var model = baseObject["Model"]?.ToString();

                        if (!string.Equals(manufacturer, "System manufacturer", StringComparison.OrdinalIgnoreCase))
                            Manufacturer = manufacturer;

                        if (!string.Equals(model, "System Product Name", StringComparison.OrdinalIgnoreCase))
                            Model = model;
                    }
                }
            }
            catch
            {
            }

            if (string.IsNullOrWhiteSpace(Manufacturer))
                Manufacturer = "Unknown";

            if (string.IsNullOrWhiteSpace(Model))
                Model = "Unknown";
        }

        /// <summary>
        /// Tries the sources in turn and returns the first that reports success; if none does, the
        /// current PlatformName is kept.
        /// </summary>
        protected string LoadPlatformName()
        {
            // 1. This is the preferred method of getting the OS string but doesn't
            // offer the granularity we are looking for.

            // Referrence: http://msdn.microsoft.com/en-us/library/system.operatingsystem.osversion.aspx
            if (TryLoadPlatformNameFromClr(out var osString))
                return osString;


            // 2. This method can give us what we are looking for but some tweaking
            // is required.

            // Reference: http://blogs.technet.com/b/markrussinovich/archive/2009/03/27/3213204.aspx
            if (TryLoadPlatformNameFromRegistry(out osString))
                return osString;


            // 3. Last ditch effort to get OS info, but not always reliable so needs to be last.
            if (TryLoadPlatformNameFromWmi(out osString))
                return osString;

            // Getting this far shouldn't happen, but just in case.. 
            return PlatformName;
        }

        private static bool TryLoadPlatformNameFromClr(out string platformName)
        {
            platformName = Environment.OSVersion.ToString();
            return false;
        }

        /// <summary>
        /// Builds a name from the kernel32.dll file version and the 64-bit registry view of
        /// CurrentVersion. Trace: build 22631 with EditionID Professional and DisplayVersion 23H2
        /// gives Windows 11 Professional 23H2, then Windows 11 Pro 23H2 after the replacement, then
        /// Windows 11 Pro 23H2, Build 22631 64-bit. Any exception, such as a missing key, is logged
        /// and yields false.
        /// </summary>
        private static bool TryLoadPlatformNameFromRegistry(out string platformName)
        {
            platformName = "";

            try
            {
                var systemDir = Environment.SystemDirectory;
                var kernelDll = System.IO.Path.Combine(systemDir, "Kernel32.dll");
                var kernelInfo = FileVersionInfo.GetVersionInfo(kernelDll);

                // Registry64 reads the 64-bit view even from a 32-bit process, so the values come
                // from the OS's own key rather than the redirected WOW64 view.
                using (var localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {
                    using (var key = localKey.OpenSubKey(@"Software\Microsoft\Windows NT\CurrentVersion", false))
                    {
                        // Kernel32's file version decides Windows 11: major 10 with build 22000 or
                        // later. For those builds the name is composed from EditionID, because the
                        // registry ProductName there still reads Windows 10.
                        if (kernelInfo.ProductMajorPart == 10 && kernelInfo.ProductBuildPart >= 22000)
                        {
                            platformName = "Windows 11";

                            if (key.GetValue("EditionID") is string editionId)
                            {
                                platformName += " " + editionId;
                            }
                        }
                        else
                        {
                            platformName = (string)key.GetValue("ProductName");
                        }

                        var releaseId = key.GetValue("ReleaseId");
                        var displayVersion = key.GetValue("DisplayVersion");

                        // DisplayVersion, such as 23H2, is preferred and ReleaseId is the
                        // fallback; with neither, nothing is appended.
                        if (displayVersion is string)
                        {
                            platformName += " " + displayVersion;
                        }
                        else if (releaseId is string)
                        {
                            platformName += " " + releaseId;
                        }

                        // Shorten professional name
                        platformName = platformName?.Replace("Professional", "Pro");

                        // The build number comes from the kernel32.dll product version, not from
                        // the registry.
                        platformName += ", Build " + kernelInfo.ProductBuildPart;

                        platformName += Environment.Is64BitOperatingSystem ? " 64-bit" : " 32-bit";
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                Log.Info("Failed to retrieve platform info: " + ex.Message, LogAspect.System);
            }

            return false;
        }

        private static bool TryLoadPlatformNameFromWmi(out string platformName)
        {
            platformName = "";

            try
            {
                // Only the Caption property is selected, and only the first returned object's
                // value is used; the name is that caption followed by PlatformInfo.Bits.
                using (var searcher = new ManagementObjectSearcher("SELECT Caption FROM Win32_OperatingSystem"))
                {
                    using (var result = searcher.Get())
                    {
                        var enumerable = result.Cast<ManagementObject>();

                        var val = enumerable
                        .Select(i => i.GetPropertyValue("Caption"))
                        .FirstOrDefault();

                        var res = val?.ToString();

                        if (!string.IsNullOrEmpty(res))
                        {
                            platformName = $"{res} {PlatformInfo.Bits}";

                            return false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Info("WMI query for plaform info failed: " + ex.Message, LogAspect.System);
            }

            return false;
        }
    }
}
