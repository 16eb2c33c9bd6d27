using System.IO;
using System.Runtime.InteropServices;
using OblaRo.IO;
using OblaRo.Services;
using OblaRo.Windows.Win32;
using System;

namespace OblaRo.IO
{
    /// <summary>
    /// Provides directory or file path comparison operations.
    /// </summary>
    [ServiceRegistration(ServiceInstanceScope.Transient, typeof(IPathComparer))]
    public class PathComparer : IPathComparer
    {
        /// <summary>
        /// The underlying comparison method.
        /// </summary>
        private readonly StringComparison _comparison;

        /// <summary>
        /// The underlying comparer.
        /// </summary>
        private readonly StringComparer? _comparer;

        /// <summary>
        /// The directory separators, supports backward and forward.
        /// </summary>
        public static readonly char[] DirectorySeparators = new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };

        /// <summary>
        /// The directory separator used by the current OS.
        /// </summary>
        public static readonly string DirectorySeparator = Path.DirectorySeparatorChar.ToString();

        /// <summary>
        /// Gets the application context that is currently the owner of this instance.
        /// </summary>
        protected IOblaRoContext OblaRoContext { get; }

        /// <summary>
        /// Gets if the path comparison is case sensitive.
        /// </summary>
        public bool IsCaseSensitive { get; }

        public PathComparer(IOblaRoContext appContext)
        {
            _comparison = IsCaseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            _comparer = IsCaseSensitive ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase;
            OblaRoContext = appContext;
        }

        /// <inheritdoc />
        public int GetHashCode(string obj)
        {
            if (!IsCaseSensitive)
            {
                obj = obj.ToLower();
            }

            // Get UNC path, if possible
            if (OblaRoContext.FileManager.TryGetUncPath(obj, out var uncPath))
            {
                return _comparer!.GetHashCode(uncPath);
            }

            return obj.GetHashCode();
        }

        /// <inheritdoc />
        public bool Equals(string path1, string path2)
        {
            var isPath1Empty = string.IsNullOrWhiteSpace(path1);
            var isPath2Empty = string.IsNullOrWhiteSpace(path2);
            if (isPath1Empty != isPath2Empty)
            {   // One empty, the other isn't
                return false;
            }

            if (isPath1Empty)
            {   // Both empty
                return true;
            }

            // Get UNC paths, if possible
            var isPath1Unc = OblaRoContext.FileManager.TryGetUncPath(path1, out var uncPath1);
            var isPath2Unc = OblaRoContext.FileManager.TryGetUncPath(path2, out var uncPath2);
            if (isPath1Unc != isPath2Unc)
            {   // One UNC, the other isn't
                return false;
            }

            if (isPath1Unc && isPath2Unc)
            {   // Both UNC
                path1 = uncPath1;
                path2 = uncPath2;
            }

            return _comparer!.Equals(path1, path2);
        }

        /// <inheritdoc />
        public bool IsSameFile(string path1, string path2)
        {
            // Quickly check if the paths are string wise equal
            if (Equals(path1, path2))
            {
                return true;
            }

            // Both paths must point to a file system entry
            if (string.IsNullOrWhiteSpace(path1) || string.IsNullOrWhiteSpace(path2))
            {
                return false;
            }

            // At the minimum filenames must match
            var filename1 = Path.GetFileName(path1);
            var filename2 = Path.GetFileName(path2);
            if (!filename1.Equals(filename2, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // Ignore UNC prefixed path to avoid validation errors
            path1 = OblaRoContext.FileManager.PreparePath(path1);
            path2 = OblaRoContext.FileManager.PreparePath(path2);

            // Both paths must be valid file system entries, else fail
            var isPath1File = OblaRoContext.FileManager.IsFile(path1);
            var isPath2File = OblaRoContext.FileManager.IsFile(path2);
            if (isPath1File != isPath2File)
            {
                return false;
            }

            // We can't compare non file system entries which don't point to a 1:1 file
            if (!isPath1File)
            {
                return false;
            }

            Kernel32.BY_HANDLE_FILE_INFORMATION fileInfo1 = default, fileInfo2 = default;
            using (var file = Kernel32.CreateFile(path1, FileAccess.Read, FileShare.ReadWrite))
            {
                if (file.IsInvalid)
                    Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());

                using (var file2 = Kernel32.CreateFile(path2, FileAccess.Read, FileShare.ReadWrite))
                {
                    if (file2.IsInvalid)
                        Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());

                    // Try to retrieve the file info from the file descriptor
                    if (!Kernel32.GetFileInformationByHandle(file, ref fileInfo1))
                    {   // Uncommon
                        throw new IOException("GetFileInformationByHandle has failed on " + path1);
                    }

                    // Try to retrieve the file info from the file descriptor
                    if (!Kernel32.GetFileInformationByHandle(file2, ref fileInfo2))
                    {   // Uncommon
                        throw new IOException("GetFileInformationByHandle has failed on " + path2);
                    }

                    // If the volumes and file references match then the file is same!
                    return fileInfo1.VolumeSerialNumber == fileInfo2.VolumeSerialNumber &&
                        fileInfo1.FileIndexHigh == fileInfo2.FileIndexHigh &&
                        fileInfo1.FileIndexLow == fileInfo2.FileIndexLow;
                }
            }
        }

        /// <inheritdoc />
        public bool IsSameVolume(string path1, string path2)
        {
            if (path1 is null || path2 is null)
            {
                return false;
            }

            Kernel32.BY_HANDLE_FILE_INFORMATION fileInfo1 = default, fileInfo2 = default;
            using (var file = Kernel32.CreateFile(path1, FileAccess.Read, FileShare.ReadWrite))
            {
                if (file.IsInvalid)
                    Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());

                using (var file2 = Kernel32.CreateFile(path2, FileAccess.Read, FileShare.ReadWrite))
                {
                    if (file2.IsInvalid)
                        Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());

                    // Try to retrieve the file info from the file descriptor
                    if (!Kernel32.GetFileInformationByHandle(file, ref fileInfo1))
                    {   // Uncommon
                        throw new IOException("GetFileInformationByHandle has failed on " + path1);
                    }

                    // Try to retrieve the file info from the file descriptor
                    if (!Kernel32.GetFileInformationByHandle(file2, ref fileInfo2))
                    {   // Uncommon
                        throw new IOException("GetFileInformationByHandle has failed on " + path2);
                    }

                    // If the volume is the same then return true
                    return fileInfo1.VolumeSerialNumber == fileInfo2.VolumeSerialNumber;
                }
            }
        }

        /// <inheritdoc />
        public bool PathBeginsWith(string path, string beginsWith)
        {
            if (path is null)
            {
                return beginsWith is null;
            }

            if (beginsWith is null)
            {
                return false;
            }

            return path.StartsWith(beginsWith, _comparison);
        }
    }
}
