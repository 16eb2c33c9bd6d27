/*
 * Provides the Windows-specific parts of the file manager. It resolves mapped drive letters to
 * network paths, opens paths in the shell or in their default application, and rewrites paths into
 * long-path or short-name form for loading, saving and running. It also tells file-lock I/O errors
 * apart from other I/O errors, and the attribute registers it as a single instance behind the
 * file-manager interface.
 */
using System;
using System.IO;
using OblaRo.Threading;
using OblaRo.Win32;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using System.Windows;
using System.Text;
using OblaRo.Extensions;

namespace OblaRo.Services
{
    [ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IFileManager))]
    public class WindowsFileManager : FileManager
    {
        /// <summary>
        /// These are HRESULT values compared in IsFileLockedException; both count as a locked file.
        /// </summary>
        private const uint HRFileLocked = 0x80070020;
        private const uint HRPortionOfFileLocked = 0x80070021;

        #region Initialisation

        public WindowsFileManager(IWorkList workList, Lazy<INavigationService> navigationService,
            Lazy<IMediaContext> mediaContext, Lazy<IOblaRoContext> oblaRoContext)
            : base(workList, navigationService, mediaContext, oblaRoContext)
        {
        }

        #endregion

        #region Overrides

        /// <summary>
        /// Returns a UNC path unchanged. A drive path is resolved by asking the network provider
        /// for its drive's connection. Local or unmapped drives, empty input and other paths yield
        /// false with a null result.
        /// </summary>
        public override bool TryGetUncPath(string path, out string uncPath)
        {
            uncPath = null;

            if(string.IsNullOrWhiteSpace(path))
                return false;

            if(IsUncPath(path))
            {
                uncPath = path;

                return true;
            }

            // Requires more than two characters, so a bare "Z:" is rejected before the network
            // lookup.
            var isValidPath = path.Length > 2;
            var isWindowsDrivePath = IsWindowsDrivePath(path);

            if(!isValidPath || !isWindowsDrivePath)
                return false;

            var maxLength = 512;
            var sb = new StringBuilder(maxLength);

            // A non-zero result means the drive is not a network connection or the lookup failed;
            // e.g. a local "C:" returns false here.
            if (Mpr.WNetGetConnection(path.Substring(0, 2), sb, ref maxLength) != 0)
                return false;

            // For "Z:\docs\a.txt" mapped to "\\srv\share", the root "Z:\" is removed to give
            // "docs\a.txt", which is joined to give "\\srv\share\docs\a.txt".
            var relativePath = Path.GetFullPath(path).Substring(Path.GetPathRoot(path).Length);
            path = Path.Combine(sb.ToString().TrimEnd(), relativePath);

            uncPath = TrimPath(path);

            return true;
        }

        /// <summary>
        /// Matches only an ASCII letter followed by the volume separator; it does not check that
        /// the drive exists.
        /// </summary>
        private bool IsWindowsDrivePath(string path)
        {
            if(path == null || path.Length < 2)
                return false;

            var first = path[0];
            var second = path[1];

            var isWindowsDrive = (first >= 'a' && first <= 'z') || (first >= 'A' && first <= 'Z');
            var isValidSeparator = second == Path.VolumeSeparatorChar;

            return isWindowsDrive && isValidSeparator;
        }

        /// <summary>
        /// A missing path falls back to its parent folder only when the caller allows it. Folders
        /// open directly, and files open with the file selected in their folder.
        /// </summary>
        public override bool OpenInShell(string path, bool openParentFolderIfMissing = false)
        {
            if(!IsFile(path) && !IsFolder(path))
            {
                var parentFolder = Path.GetDirectoryName(path);

                if(!openParentFolderIfMissing || !IsFolder(parentFolder))
                    return false;

                path = parentFolder;
            }

            path = path.Replace("\\.\\", "\\");

            if(IsFolder(path))
                Shell32.OpenFolder(path);
            else
                Shell32.OpenFolderAndSelectFile(path);

            return true;
        }

        public override bool OpenInDefaultApp(string path)
        {
            if(IsFolder(path))
                return OpenInShell(path);

            if(!IsFile(path))
                return false;
            
            // The launch is queued on the UI dispatcher, so true means the file exists and the
            // launch was queued, not that it succeeded.
            Application.Current.Dispatcher.InvokeAsyncChecked(() =>
            {
                Shell32.ShellExecute(IntPtr.Zero, "open", path, string.Empty, string.Empty, 1);
            }, DispatcherPriority.Normal);
            
            return true;
        }

        public override string PreparePath(string path, PathPrepareFlags options)
        {
            if(string.IsNullOrWhiteSpace(path))
                return path;

            path = path.Replace('/', '\\').Replace("\\.\\", "\\");

            if(options.HasFlag(PathPrepareFlags.Load))
            {
                // Strip long path prefix for loading
                if(path.StartsWith(@"\\?\"))
                    path = path.StartsWith(@"\\?\UNC\") ? @"\\" + path.Substring(8) : path.Substring(4);

                // Paths still over 259 characters are swapped for their short 8.3 form when the
                // API fills the buffer. Otherwise, or on any exception, the long path is kept.
                if(path.Length > 259)
                {
                    try
                    {
                        const int bufferSize = 259;
                        var builder = new StringBuilder(bufferSize);

                        Kernel32.GetShortPathName(path, builder, bufferSize);

                        if(builder.Length > 0)
                            path = builder.ToString();
                    }
                    catch(Exception) { }
                }
            }
            else
            {
                // Prefix with ext path if required
                if(path.Length > 259 && !path.StartsWith(@"\\?\"))
                    path = path.StartsWith(@"\\") ? @"\\?\UNC\" + path.Substring(2) : @"\\?\" + path;
            }

            // Forces a ".exe" extension, matched case-insensitively; "tools\run" becomes
            // "tools\run.exe", while "run.EXE" is left as is.
            if(options.HasFlag(PathPrepareFlags.Execute))
            {
                // Don't append '.exe' if it's a directory
                if(Path.EndsInDirectorySeparator(path))
                    throw new ArgumentException("Path is not an executable.");

                var execExt = ".exe";

                if(!execExt.Equals(Path.GetExtension(path), StringComparison.OrdinalIgnoreCase))
                    path += execExt;
            }

            return path;
        }

        protected override bool IsFileLockedException(IOException ex)
        {
            // The exception's HRESULT is compared with the two lock codes, so other I/O errors are
            // not treated as locks.
            var hr = (uint)Marshal.GetHRForException(ex);
            return hr == HRFileLocked || hr == HRPortionOfFileLocked;
        }

        #endregion
    }
}
