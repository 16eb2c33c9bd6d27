using System;

namespace OblaRo.Devices;

/// <summary>
/// A Windows monitor.
/// </summary>
public interface IWindowsDisplay : IWpfDisplay
{
    /// <summary>
    /// The monitor's handle (HMONITOR).
    /// </summary>
    IntPtr MonitorHandle { get; }
}
