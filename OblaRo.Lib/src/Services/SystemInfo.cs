/*
 * Provides the shared base for platform-specific system information: machine identity, memory,
 * processors, displays, browser and file manager names, GPU acceleration and double-click
 * settings. Subclasses supply the abstract refresh methods and lists. Refresh calls the refresh
 * steps chosen by flags, and each step stores its results through protected setters that raise
 * change notifications. ToString formats the current values as an indented multi-line report.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Humanizer;
using Humanizer.Bytes;
using OblaRo.Collections;
using OblaRo.Devices;
using OblaRo.Models;
using OblaRo.Spatial;
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace OblaRo.Services
{
    /// <summary>
    /// Memory snapshot with init-only properties, so its values are fixed once built and a new
    /// reading is published by assigning a new object to Memory.
    /// </summary>
    public class SystemMemoryInfo
    {
        public ByteSize Installed { get; init; }
        public float UsedPercent { get; init; }
        public float FreePercent { get; init; }
        public ByteSize UsedPhysical { get; init; }
        public ByteSize FreePhysical { get; init; }
        public ByteSize FreeVirtual { get; init; }
        public ByteSize AppUsage { get; init; }
    }

    /// <summary>
    /// PhysicalCoreCount is nullable. The base RefreshProcessor leaves it null, and ToString then
    /// prints that the number of physical cores is unknown.
    /// </summary>
    public class ProcessorInfo
    {
        public int? PhysicalCoreCount { get; init; }

        public int LogicalCoreCount { get; init; }
    }

    /// <summary>
    /// Subclasses must implement six refresh methods and three observable lists. GetPrinters,
    /// RefreshDisplayAdapters, RefreshProcessor and RefreshUiSettings have base versions that can
    /// be overridden.
    /// </summary>
    public abstract class SystemInfo : ServiceBase, ISystemInfo
    {
        private IKeyboard _keyboard;
        private SystemMemoryInfo _memory;
        private ProcessorInfo _processor;
        private string _platformName;
        private string _fileManagerName;
        private string _webBrowserName;
        private GpuAccelerationStatus _gpuAccelerationStatus;
        private string _manufacturer;
        private string _model;

        public abstract void RefreshPlatformName();
        public abstract void RefreshFileManagerName();
        public abstract void RefreshMemoryUsage();
        public abstract void RefreshGpuAccelerationStatus();
        public abstract void RefreshDisplays();
        public abstract void RefreshBrowserName();

        public abstract IReadOnlyObservableList<IDisplay> Displays { get; }
        public abstract IReadOnlyObservableList<IDisplayAdapter> DisplayAdapters { get; }
        /// <summary>
        /// The names of the font families installed on the system, as the platform reads them.
        /// </summary>
        public abstract IReadOnlyObservableList<string> FontFamilies { get; }

        /// <summary>
        /// The hardware fingerprint is fixed at construction. It is the only property here with no
        /// setter and no change notification.
        /// </summary>
        protected SystemInfo(string hardwareFingerprint, Lazy<IOblaRoContext> oblaRoContext) : base(oblaRoContext)
        {
            HardwareFingerprint = hardwareFingerprint;
        }

        /// <summary>
        /// The base version reports no printers and returns an already completed task holding an
        /// empty array.
        /// </summary>
        public virtual Task<IReadOnlyList<IPrinter>> GetPrinters(CancellationToken token = default)
        {
            return Task.FromResult(Array.Empty<IPrinter>() as IReadOnlyList<IPrinter>);
        }

        /// <summary>
        /// Each flag is tested on its own, in a fixed order, and All runs every step. The base
        /// version does its work synchronously and returns a completed task.
        /// </summary>
        public virtual Task Refresh(SystemInfoRefreshFlags flags = SystemInfoRefreshFlags.All)
        {
            if ((flags & SystemInfoRefreshFlags.PlatformName) != 0)
            {
                RefreshPlatformName();
            }
            if ((flags & SystemInfoRefreshFlags.FileManagerName) != 0)
            {
                RefreshFileManagerName();
            }
            if ((flags & SystemInfoRefreshFlags.Processor) != 0)
            {
                RefreshProcessor();
            }
            if ((flags & SystemInfoRefreshFlags.GpuAccelerationStatus) != 0)
            {
                RefreshGpuAccelerationStatus();
            }
            if ((flags & SystemInfoRefreshFlags.Displays) != 0)
            {
                RefreshDisplays();
            }
            if ((flags & SystemInfoRefreshFlags.DisplayAdapters) != 0)
            {
                RefreshDisplayAdapters();
            }
            if ((flags & SystemInfoRefreshFlags.BrowserName) != 0)
            {
                RefreshBrowserName();
            }
            if ((flags & SystemInfoRefreshFlags.MemoryUsage) != 0)
            {
                RefreshMemoryUsage();
            }
            if ((flags & SystemInfoRefreshFlags.UiSettings) != 0)
            {
                RefreshUiSettings();
            }

            return Task.CompletedTask;
        }

        public override string ToString()
        {
            var str = new StringBuilder();
            str.AppendLine($"    Machine: {Environment.MachineName}");
            str.AppendLine($"    Manufacturer: {Manufacturer}");
            str.AppendLine($"    Model: {Model}");

            // When Processors is null, the ?. yields null, so the text reads "Unknown number of
            // physical cores" and the logical count prints as empty.
            var physProc = Processors?.PhysicalCoreCount != null ? $"{Processors?.PhysicalCoreCount} physical" : "Unknown number of physical cores";
            str.AppendLine($"    Processors: {Processors?.LogicalCoreCount} logical, {physProc}");

            if (Memory != null)
            {
                // FreePercent is a fraction, so 0.25 prints as 25 percent under P0. Installed is
                // shown in whole units.
                str.AppendLine($"    Memory: {Memory?.Installed.Humanize("0")} ({Memory?.FreePercent:P0} free)");
                str.AppendLine($"    Available physical memory: {Memory?.FreePhysical.Humanize("0.##", System.Globalization.CultureInfo.InvariantCulture)}");
            }
            else
            {
                str.AppendLine("    Memory: Unknown");
                str.AppendLine("    Available physical memory: Unknown");
            }

            // Writes one line per adapter and none when the list is empty. DisplayAdapters must
            // not be null, because foreach over null throws.
            foreach (var adapter in DisplayAdapters)
            {
                str.AppendLine($"    Display adapter: {adapter.Name} (driver version {adapter.DriverVersion})");
            }
            // Uses Append rather than AppendLine, so the report has no trailing newline.
            str.Append($"    Hardware acceleration: {GpuAccelerationStatus.Humanize(LetterCasing.Sentence)}");
            
            return str.ToString();
        }

        /// <summary>
        /// Each setter goes through Notifier.SetProperty with the property's name, so observers
        /// learn of changes. Setters are protected, so only subclasses update these values.
        /// </summary>
        public OblaRo.Devices.IKeyboard Keyboard { get => _keyboard; protected set => Notifier.SetProperty(ref _keyboard, value, nameof(Keyboard)); }
        public SystemMemoryInfo Memory { get => _memory; protected set => Notifier.SetProperty(ref _memory, value, nameof(Memory)); }
        public ProcessorInfo Processors { get => _processor; protected set => Notifier.SetProperty(ref _processor, value, nameof(Processors)); }
        public string PlatformName { get => _platformName; protected set => Notifier.SetProperty(ref _platformName, value, nameof(PlatformName)); }
        public string FileManagerName { get => _fileManagerName; protected set => Notifier.SetProperty(ref _fileManagerName, value, nameof(FileManagerName)); }
        public string WebBrowserName { get => _webBrowserName; protected set => Notifier.SetProperty(ref _webBrowserName, value, nameof(WebBrowserName)); }
        public string HardwareFingerprint { get; }
        public string Manufacturer { get => _manufacturer; protected set => Notifier.SetProperty(ref _manufacturer, value, nameof(Manufacturer)); }
        public string Model { get => _model; protected set => Notifier.SetProperty(ref _model, value, nameof(Model)); }

        /// <summary>
        /// Stays Size.Empty until RefreshUiSettings runs.
        /// </summary>
        private Size _doubleClickSize = Size.Empty;
        public Size DoubleClickSize { get => _doubleClickSize; protected set => Notifier.SetProperty(ref _doubleClickSize, value, nameof(DoubleClickSize)); }

        /// <summary>
        /// Stays TimeSpan.Zero until RefreshUiSettings runs.
        /// </summary>
        private TimeSpan _doubleClickTime = TimeSpan.Zero;
        public TimeSpan DoubleClickTime { get => _doubleClickTime; protected set => Notifier.SetProperty(ref _doubleClickTime, value, nameof(DoubleClickTime)); }

        public GpuAccelerationStatus GpuAccelerationStatus { get => _gpuAccelerationStatus; protected set => Notifier.SetProperty(ref _gpuAccelerationStatus, value, nameof(GpuAccelerationStatus)); }

        /// <summary>
        /// The base version does nothing and returns a completed task.
        /// </summary>
        public virtual Task RefreshDisplayAdapters()
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// The base version knows only the logical count, from Environment.ProcessorCount, and
        /// leaves the physical count null.
        /// </summary>
        public virtual void RefreshProcessor()
        {
            Processors = new ProcessorInfo()
            {
                PhysicalCoreCount = null,
                LogicalCoreCount = Environment.ProcessorCount
            };
        }

        /// <summary>
        /// Fixed defaults of a 10×10 area and 250 ms, used unless a subclass overrides this method.
        /// </summary>
        public virtual void RefreshUiSettings()
        {
            DoubleClickSize = new Size(10, 10);
            DoubleClickTime = TimeSpan.FromMilliseconds(250);
        }
    }
}
