/*
 * Exposes observable facts about the host: keyboard, displays, display adapters, fonts, memory,
 * processor, platform, file manager and browser names, hardware details, double-click limits and
 * GPU acceleration status. Each area has its own refresh method, and a flags-driven Refresh can
 * cover several areas at once.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Devices;
using OblaRo.Spatial;

namespace OblaRo.Services
{
    /// <summary>
    /// All is (1 &lt;&lt; 24) - 1, which sets bits 0 to 23. The named flags use bits 0, 1, 2, 4, 5,
    /// 7, 8, 9 and 11, so All includes every one of them plus the unused bits in that range.
    /// </summary>
    [Flags]
    public enum SystemInfoRefreshFlags
    {
        PlatformName = 1 << 0,
        FileManagerName = 1 << 1,
        GpuAccelerationStatus = 1 << 2,
        Displays = 1 << 4,
        DisplayAdapters = 1 << 5,
        Processor = 1 << 7,
        BrowserName = 1 << 8,
        MemoryUsage = 1 << 9,
        UiSettings = 1 << 11,
        All = (1 << 24) - 1
    }

    public interface ISystemInfo : IObservableObject
    {
        IKeyboard Keyboard { get; }
        IReadOnlyObservableList<IDisplay> Displays { get; }
        IReadOnlyObservableList<IDisplayAdapter> DisplayAdapters { get; }
        IReadOnlyObservableList<string> FontFamilies { get; }
        SystemMemoryInfo Memory { get; }
        ProcessorInfo Processors { get; }
        string PlatformName { get; }
        string FileManagerName { get; }
        string WebBrowserName { get; }
        string Manufacturer { get; }
        string Model { get; }
        string HardwareFingerprint { get; }
        Size DoubleClickSize { get; }
        TimeSpan DoubleClickTime { get; }
        GpuAccelerationStatus GpuAccelerationStatus { get; }

        Task<IReadOnlyList<IPrinter>> GetPrinters(CancellationToken token = default);
        /// <summary>
        /// Defaults to All. Flags combine by bitwise OR, so Displays | MemoryUsage is 16 | 512 =
        /// 528.
        /// </summary>
        Task Refresh(SystemInfoRefreshFlags flags = SystemInfoRefreshFlags.All);
        void RefreshPlatformName();
        void RefreshFileManagerName();
        void RefreshGpuAccelerationStatus();
        void RefreshDisplays();
        /// <summary>
        /// The only per-area refresh that is awaitable.
        /// </summary>
        Task RefreshDisplayAdapters();
        void RefreshBrowserName();
        void RefreshMemoryUsage();
        void RefreshProcessor();
    }
}
