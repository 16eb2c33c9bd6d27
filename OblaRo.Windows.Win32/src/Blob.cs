using System;
using System.Runtime.InteropServices;

namespace OblaRo.Windows.Win32
{
    /// <summary>
    /// An unmanaged BLOB of data.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Blob
    {
        /// <summary>
        /// Sequential layout marshals fields in this order; reordering changes the native layout.
        /// </summary>
        public int Length;
        public IntPtr Data;
    }
}
