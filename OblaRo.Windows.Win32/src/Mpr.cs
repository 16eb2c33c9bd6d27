using System.Runtime.InteropServices;
using System.Text;

namespace OblaRo.Windows.Win32
{
    /// <summary>
    /// Declarations from mpr.dll (network connections).
    /// </summary>
    public static class Mpr
    {
        /// <summary>
        /// The remote name a local device (such as "Z:") is connected to; returns 0 (NO_ERROR) on
        /// success.
        /// </summary>
        [DllImport("mpr.dll", CharSet = CharSet.Auto)]
        public static extern int WNetGetConnection(string localName, StringBuilder remoteName, ref int length);
    }
}
