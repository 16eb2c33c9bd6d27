using System;
using System.Runtime.InteropServices;
using System.Text;

namespace OblaRo.Windows.Win32
{
    /// <summary>
    /// Declarations from shell32.dll, and the shell actions built on them.
    /// </summary>
    public static class Shell32
    {
        /// <summary>
        /// Returns a value above 32 on success.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr ShellExecute(IntPtr hwnd, string lpOperation, string lpFile, string lpParameters, string lpDirectory, int nShowCmd);

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        public static extern int SHParseDisplayName(string pszName, IntPtr pbc, ref IntPtr ppidl, Constants.SFGAO sfgaoIn, ref Constants.SFGAO psfgaoOut);

        [DllImport("shell32.dll")]
        public static extern int SHGetSpecialFolderLocation(IntPtr hwndOwner, Constants.CSIDL nFolder, ref IntPtr ppidl);

        [DllImport("shell32.dll")]
        public static extern int SHGetDesktopFolder(ref IShellFolder ppshf);

        [DllImport("shell32.dll", CharSet = CharSet.Auto)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool SHGetPathFromIDList(IntPtr pidl, StringBuilder pszPath);

        /// <summary>
        /// Fills <paramref name="psfi"/> for an ID list (with <see cref="Constants.SHGFI.PIDL"/>);
        /// with <see cref="Constants.SHGFI.SYSICONINDEX"/> it returns the system image list.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr SHGetFileInfo(IntPtr pidl, Constants.FILE_ATTRIBUTE dwFileAttributes, ref Constants.SHFILEINFO psfi, int cbFileInfo, Constants.SHGFI uFlags);

        [DllImport("shell32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr SHGetFileInfo(string pszPath, Constants.FILE_ATTRIBUTE dwFileAttributes, ref Constants.SHFILEINFO psfi, int cbFileInfo, Constants.SHGFI uFlags);

        [DllImport("shell32.dll")]
        public static extern IntPtr ILClone(IntPtr pidl);

        [DllImport("shell32.dll")]
        public static extern IntPtr ILCombine(IntPtr pidl1, IntPtr pidl2);

        /// <summary>
        /// Returns the part of <paramref name="pidlChild"/> below <paramref name="pidlParent"/>,
        /// inside the child's own memory, or zero when it is not below it.
        /// </summary>
        [DllImport("shell32.dll")]
        public static extern IntPtr ILFindChild(IntPtr pidlParent, IntPtr pidlChild);

        [DllImport("shell32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool ILRemoveLastID(IntPtr pidl);

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr ILCreateFromPath(string pszPath);

        [DllImport("shell32.dll")]
        public static extern void ILFree(IntPtr pidl);

        [DllImport("shell32.dll")]
        public static extern int SHOpenFolderAndSelectItems(IntPtr pidlFolder, uint cidl, IntPtr[]? apidl, uint dwFlags);

        /// <summary>
        /// Opens a folder in the file manager.
        /// </summary>
        public static void OpenFolder(string path)
        {
            ShellExecute(IntPtr.Zero, "open", path, string.Empty, string.Empty, 1);
        }

        /// <summary>
        /// Opens the folder of a file in the file manager with the file selected.
        /// </summary>
        public static void OpenFolderAndSelectFile(string path)
        {
            var pidl = ILCreateFromPath(path);
            if (pidl == IntPtr.Zero)
            {
                Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
                return;
            }

            try
            {
                // With no child items the ID list's parent folder opens and the item is selected.
                Marshal.ThrowExceptionForHR(SHOpenFolderAndSelectItems(pidl, 0, null, 0));
            }
            finally
            {
                ILFree(pidl);
            }
        }
    }
}
