using System;
using System.Runtime.InteropServices;

namespace OblaRo.Windows.Win32
{
    /// <summary>
    /// Declarations from winspool.drv.
    /// </summary>
    public static class Winspool
    {
        /// <summary>
        /// How <see cref="DocumentProperties"/> treats the DEVMODE buffers (DM_*).
        /// </summary>
        [Flags]
        public enum fMode : uint
        {
            Out = 0x0002,
            Prompt = 0x0004,
            In = 0x0008,
        }

        /// <summary>
        /// Shows or applies a printer driver's document settings; with <see cref="fMode.Prompt"/>
        /// the result is the id of the dialog button that closed it.
        /// </summary>
        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int DocumentProperties(IntPtr hWnd, IntPtr hPrinter, string pDeviceName, IntPtr pDevModeOutput, IntPtr pDevModeInput, fMode fMode);
    }
}
