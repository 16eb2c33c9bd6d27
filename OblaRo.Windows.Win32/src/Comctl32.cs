/*
 * Declares P/Invoke entry points into comctl32 for adding bitmaps to, replacing icons in, and
 * getting icons from image list handles.
 */
using System.Runtime.InteropServices;

namespace OblaRo.Windows.Win32
{
    public static class Comctl32
    {
        [DllImport("comctl32", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int ImageList_ReplaceIcon(System.IntPtr himl, int index, System.IntPtr hicon);

        [DllImport("comctl32", CharSet=CharSet.Auto, SetLastError=true)] 
        public static extern int ImageList_Add(System.IntPtr himl, System.IntPtr hbmImage, System.IntPtr hbmMask);

        /// <summary>
        /// ExactSpelling binds exactly this name, so no A or W suffixed variant is searched.
        /// </summary>
        [DllImport("comctl32", CharSet = CharSet.Ansi, ExactSpelling = true, SetLastError = true)]
        public static extern System.IntPtr ImageList_GetIcon(System.IntPtr himl, int index, Constants.ILD flags);
    }
}
