using System;

namespace OblaRo.Windows.Win32
{
    /// <summary>
    /// Win32 constants, grouped by the API that takes them.
    /// </summary>
    public static partial class Constants
    {
        /// <summary>
        /// Image list drawing flags (ILD_*), as taken by <see cref="Comctl32.ImageList_GetIcon"/>.
        /// </summary>
        [Flags]
        public enum ILD : uint
        {
            NORMAL = 0x0000,
            TRANSPARENT = 0x0001
        }
    }
}
