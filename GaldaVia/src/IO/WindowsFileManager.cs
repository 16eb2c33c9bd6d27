using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Threading;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Media;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.Windows.Extensions;
using OblaRo.Windows.Win32;

namespace OblaRo.IO
{
    /// <summary>
    /// Provides extended path based operations, file management and file discovery to MvvmCross.
    /// </summary>
    [ServiceRegistration(ServiceInstanceScope.Transient, typeof(IFileManager))]
    public class WindowsFileManager : FileManager
    {
        /// <summary>
        /// The Windows exception code thrown when an IO operation is perfomed on a locked file. (0x80070020)
        /// </summary>
        private const uint HRFileLocked = 0x80070020;

        /// <summary>
        /// The Windows exception code thrown when an IO operation is performed on a portion of file which is lokced. (0x80070021)
        /// </summary>
        private const uint HRPortionOfFileLocked = 0x80070021;

        public WindowsFileManager(IWorkList workList, Lazy<INavigationService> navigationService, Lazy<IMediaContext> mediaContext, Lazy<IOblaRoContext> oblaRoContext) : base(workList, navigationService, mediaContext, oblaRoContext)
        { }

        /// <inheritdoc />
        public override bool TryGetUncPath(string path, out string uncPath)
        {
            uncPath = string.Empty;

            // Fast fail on empty path
            if (string.IsNullOrWhiteSpace(path))
            {
                return false;
            }

            // Fast return if already UNC
            if (IsUncPath(path))
            {
                uncPath = path;
                return true;
            }

            // Fast fail if we don't have a reasonable length path pointing to a mapped drive
            var isEmptyDrive = path.Length <= 2;
            var isMappedDrive = IsWindowsDrivePath(path);
            if (isEmptyDrive || !isMappedDrive)
            {
                return false;
            }

            // Ask the OS
            var capacity = 512;
            var uncName = new System.Text.StringBuilder(capacity);
            if (Mpr.WNetGetConnection(path.Substring(0, 2), uncName, ref capacity) != 0)
            {   // Not a UNC drive, cannot continue
                return false;
            }

            // Build path and prep it
            var subPath = Path.GetFullPath(path).Substring(Path.GetPathRoot(path).Length);
            path = Path.Combine(uncName.ToString().TrimEnd(), subPath);
            uncPath = FileManager.TrimPath(path);

            return true;
        }

        private static bool IsWindowsDrivePath(string path)
        {
            // Check minimal length
            if (path == null || path.Length < 2)
            {
                return false;
            }

            // Check (\w{1}):
            char firstChar = path[0];
            char secondChar = path[1];
            return ((firstChar >= 'a' && firstChar <= 'z') || (firstChar >= 'A' && firstChar <= 'Z')) &&
                    secondChar == Path.VolumeSeparatorChar;
        }

        /// <inheritdoc />
        public override bool OpenInShell(string path, bool openParentFolderIfMissing = false)
        {
            // To open a folder path the target must exist
            if (!IsFile(path) && !IsFolder(path))
            {
                var canOpenFolder = openParentFolderIfMissing;
                var folder = Path.GetDirectoryName(path);
                if (canOpenFolder && IsFolder(folder))
                {
                    path = folder;
                }
                else
                {
                    return false;
                }
            }

            path = path.Replace("\\.\\", "\\");

            if (IsFolder(path))
            {
                Shell32.OpenFolder(path);
            }
            else
            {   // It's a file
                Shell32.OpenFolderAndSelectFile(path);
            }

            return true;
        }

        /// <inheritdoc />
        public override bool OpenInDefaultApp(string path)
        {
            if (IsFolder(path))
            {   // If it's a folder call the literal version
                return OpenInShell(path);
            }

            if (!IsFile(path))
            {   // Still not a file bail
                return false;
            }

            Application.Current.Dispatcher.InvokeAsyncChecked(() =>
            {   // Request, not guarantee
                Shell32.ShellExecute(IntPtr.Zero, "open", path, string.Empty, string.Empty, 1);
            }, DispatcherPriority.Normal);

            return true;
        }

        /// <inheritdoc />
        public override string PreparePath(string path, PathPrepareFlags options = PathPrepareFlags.None)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return path;
            }

            var pathLenLimit = Constants.Windows.MaxPath;

            // First fix separators
            path = path.Replace('/', '\\').Replace("\\.\\", "\\");

            // Check for 8.3 pattern
            var hasShortName = Regex.IsMatch(path, @"\\[^\\]{1,8}~\d(\\|$)", RegexOptions.IgnoreCase);

            // Check for length
            var hasLongPath = path.Length > pathLenLimit;

            // Check for UNC prefix
            var isPrefixedAsUnc = path.StartsWith(@"\\?\");

            if (options.HasFlag(PathPrepareFlags.PreferShortNames))
            {
                if (isPrefixedAsUnc)
                {
                    path = path.StartsWith(@"\\?\UNC\") ? @"\\" + path.Substring(8) : path.Substring(4);
                    hasLongPath = path.Length > pathLenLimit;
                }

                // Strip UNC is translation so remove legacy aspects of the path if possible
                if (hasLongPath)
                {
                    try
                    {
                        var uncPath = @"\\?\" + path;
                        var name = new System.Text.StringBuilder(pathLenLimit);
                        Kernel32.GetShortPathName(uncPath, name, pathLenLimit);
                        if (name.Length > 0)
                        {
                            path = name.ToString();
                            hasLongPath = path.Length > pathLenLimit;
                            isPrefixedAsUnc = path.StartsWith(@"\\?\");
                            if (isPrefixedAsUnc)
                            {
                                path = path.Substring(4);
                                hasLongPath = path.Length > pathLenLimit;
                                isPrefixedAsUnc = false;
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // Failed
                    }
                }
            }
            else
            {
                if (hasLongPath | hasShortName)
                {
                    // Path probably shortname turn in longname
                    if (hasShortName)
                    {
                        try
                        {
                            var length = 32767;
                            var sb = new System.Text.StringBuilder(length);
                            Kernel32.GetLongPathName(path, sb, (uint)sb.Capacity);
                            if (sb.Length > 0)
                            {
                                path = sb.ToString();
                                hasLongPath = path.Length > pathLenLimit;
                                isPrefixedAsUnc = path.StartsWith(@"\\?\");
                            }
                        }
                        catch (Exception)
                        {
                            // Failed
                        }
                    }

                    if (hasLongPath && !isPrefixedAsUnc)
                    {
                        path = path.StartsWith(@"\\") ? @"\\?\UNC\" + path.Substring(2) : @"\\?\" + path;
                    }
                }
            }

            if (options.HasFlag(PathPrepareFlags.IsExecutable))
            {
                if (path.EndsWith(@"\") || path.EndsWith("/"))
                {
                    throw new ArgumentException("Path is not an executable.");
                }

                // The process method doesn't work with a file missing an extension
                var extension = ".exe";
                if (!extension.Equals(Path.GetExtension(path), StringComparison.OrdinalIgnoreCase))
                {
                    path += extension;
                }
            }

            return path;
        }

        /// <inheritdoc />
        protected override bool IsFileLockedException(IOException ex)
        {
            var exceptionCode = (uint)Marshal.GetHRForException(ex);
            return exceptionCode == HRFileLocked || exceptionCode == HRPortionOfFileLocked;
        }
    }
}
