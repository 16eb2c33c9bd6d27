using System;
using System.Runtime.InteropServices;

namespace OblaRo.Windows.Win32
{
    /// <summary>
    /// Declarations from shcore.dll (Windows 8.1 and later).
    /// </summary>
    public static class Shcore
    {
        public enum MONITOR_DPI_TYPE
        {
            MDT_EFFECTIVE_DPI = 0,
            MDT_ANGULAR_DPI = 1,
            MDT_RAW_DPI = 2,
        }

        /// <summary>
        /// Returns an HRESULT; 96 DPI is a scale of 1.
        /// </summary>
        [DllImport("shcore.dll")]
        public static extern int GetDpiForMonitor(IntPtr hmonitor, MONITOR_DPI_TYPE dpiType, out uint dpiX, out uint dpiY);
    }
}
