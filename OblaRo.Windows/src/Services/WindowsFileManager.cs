/*
 * Windows-specific file operations on top of FileManager. TryGetUncPath turns a mapped drive path
 * into its network path through WNetGetConnection. OpenInShell shows a file or folder in the
 * shell. PreparePath adds the extended-length prefix to long paths, and IsFileLockedException
 * recognises sharing and lock violations by their HRESULT. PrintDispatcher provides a dispatcher
 * running on its own named thread.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.ViewModels;
using OblaRo.Windows.Win32;

namespace OblaRo.Windows.Services
{
    [ServiceRegistration(ServiceInstanceScope.Singleton, typeof(IFileManager))]
    public class WindowsFileManager : FileManager
    {
        /// <summary>
        /// PreparePath adds the extended-length prefix only to paths longer than this.
        /// </summary>
        private const int MAX_PATH = 259;

        /// <summary>
        /// The Win32 sharing-violation and lock-violation errors, in their HRESULT form.
        /// </summary>
        private const uint HRFileLocked = 0x80070020;
        private const uint HRPortionOfFileLocked = 0x80070021;

        //---------------------------------------------------------------------

        public WindowsFileManager(IWorkList workList, Lazy<INavigationService> navigationService, Lazy<IMediaContext> mediaContext, Lazy<IOblaRoContext> oblaRoContext)
            : base(workList, navigationService, mediaContext, oblaRoContext)
        {
        }

        //---------------------------------------------------------------------

        public override bool TryGetUncPath(string path, out string uncPath)
        {
            uncPath = null;

            if (string.IsNullOrWhiteSpace(path))
            {
                return false;
            }

            // A path that is already UNC is returned unchanged.
            if (IsUncPath(path))
            {
                uncPath = path;
                return true;
            }

            // A bare drive such as "C:" (two characters) counts as empty and is rejected, as are
            // paths that do not start with a drive letter and colon.
            bool empty = (path.Length <= 2);
            bool driveLetter = IsWindowsDrivePath(path);

            if (empty || !driveLetter)
            {
                return false;
            }

            int length = 512;
            var builder = new StringBuilder(length);

            // Only the drive part, such as "Z:", is looked up. A non-zero result, for example for
            // a local drive that is not mapped, returns false.
            int result = Mpr.WNetGetConnection(path.Substring(0, 2), builder, ref length);

            if (result != 0)
            {
                return false;
            }

            // For example, "Z:\docs\a.txt" with Z mapped to "\\srv\share" gives restOfPath
            // "docs\a.txt" and a result of "\\srv\share\docs\a.txt". TrimEnd with an empty array
            // trims trailing whitespace.
            string restOfPath = Path.GetFullPath(path).Substring(Path.GetPathRoot(path).Length);

            path = Path.Combine(builder.ToString().TrimEnd(new char[] { }), restOfPath);
            uncPath = TrimPath(path);

            return true;
        }

        //---------------------------------------------------------------------
        private bool IsWindowsDrivePath(string path)
        {
            // Only the ASCII letters A-Z, in either case, are accepted as drive letters.
            if (path == null || path.Length < 2) return false;
            char letter = path[0];
            char colon = path[1];

            var isDriveLetter = (letter >= 'a' && letter <= 'z') || (letter >= 'A' && letter <= 'Z');
            return isDriveLetter && colon == Path.VolumeSeparatorChar;
        }

        public override bool OpenInShell(string path, bool openParentFolderIfMissing = false)
        {
            // For a missing path, the parent folder is opened instead, but only when the caller
            // allows it and the parent exists.
            if (!IsFile(path) && !IsFolder(path))
            {
                string parent = Path.GetDirectoryName(path);

                if (!openParentFolderIfMissing || !IsFolder(parent))
                {
                    return false;
                }

                path = parent;
            }

            // Removes "\.\" segments before the path is handed to the shell.
            path = path.Replace("\\.\\", "\\");

            if (IsFolder(path))
            {
                Shell32.OpenFolder(path);
            }
            else
            {
                // Files are shown by opening their folder with the file selected.
                Shell32.OpenFolderAndSelectFile(path);
            }

            return true;
        }

        //---------------------------------------------------------------------

        public override string PreparePath(string path)
        {
            if (String.IsNullOrWhiteSpace(path))
                return path;

            // Forward slashes are converted first, so the prefix checks below see backslashes.
            path = path.Replace('/', '\\');

            // For example, a 300-character "C:\..." becomes "\\?\C:\...", and "\\srv\share\..."
            // becomes "\\?\UNC\srv\share\...". Paths that already carry the prefix are left alone.
            if (path.Length > MAX_PATH && !path.StartsWith(@"\\?\"))
            {
                if (path.StartsWith(@"\\"))
                    return @"\\?\UNC\" + path.Substring(2);
                return @"\\?\" + path;
            }

            return path;
        }

        //---------------------------------------------------------------------
        
        protected override bool IsFileLockedException(IOException ex)
        {
            // The HRESULT is compared as an unsigned value so it matches the constants above.
            uint hr = (uint)Marshal.GetHRForException(ex);
            return hr == HRFileLocked || hr == HRPortionOfFileLocked;
        }
    }

    //---------------------------------------------------------------------

    [ServiceRegistration(ServiceInstanceScope.Singleton, typeof(IPrintDispatcher))]
    public class PrintDispatcher : WindowsDispatcher, IPrintDispatcher
    {
        /// <summary>
        /// Each instance starts its own dispatcher on a new thread named for printing.
        /// </summary>
        public PrintDispatcher()
            : base(StartDispatcher("OblaRo Print Thread"), false)
        {
        }
    }
}
