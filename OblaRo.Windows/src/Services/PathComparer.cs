/*
 * Compares file-system paths for the application, both as an IEqualityComparer<string> for
 * collections and through IPathComparer queries. Equality and hashing first ask the context's
 * FileManager for a UNC form of each path and compare that form when one exists, otherwise the raw
 * text, using an ordinal comparer fixed at construction. IsSameFile moves from that text check to
 * opening both files and comparing volume serial and file index, while IsSameVolume opens both
 * paths and compares only the volume serial. The Win32 calls throw on failure instead of returning
 * false.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using Path = System.IO.Path;

using OblaRo.Services;

namespace OblaRo.Windows.Services
{
    [ServiceRegistration(ServiceInstanceScope.Singleton, typeof(IPathComparer))]
    public class PathComparer : IPathComparer, IEqualityComparer<string>
    {
        /// <summary>
        /// Holds both the primary and the alternate separator character, which on Windows are
        /// backslash and forward slash, for splitting or trimming on either.
        /// </summary>
        public static readonly char[] DirectorySeparators = new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
        public static readonly string DirectorySeparator = Path.DirectorySeparatorChar.ToString();

        /// <summary>
        /// Supplies the FileManager that resolves UNC forms, prepares paths and tells files apart
        /// from other paths; every comparison below that goes beyond plain text goes through it.
        /// </summary>
        protected   IWindowsOblaRoContext                                OblaRoContext            { get; }
        private     readonly    StringComparison                        _comparison;
        private     readonly    StringComparer                          _comparer;

                    public      bool                                    IsCaseSensitive         { get; }


        public PathComparer(IWindowsOblaRoContext appContext)
        {
            // The comparison mode is read from IsCaseSensitive here, once, and both fields stay
            // fixed for the instance's lifetime; Equals, GetHashCode and PathBeginsWith all rely
            // on them agreeing.
            _comparison = IsCaseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            _comparer = IsCaseSensitive ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase;

            OblaRoContext = appContext;
        }

        #region IEqualityComparer implementation

        /// <summary>
        /// Mirrors Equals so that equal paths hash alike: when the FileManager resolves a UNC form,
        /// the hash comes from that form through the same comparer Equals uses; otherwise it falls
        /// back to the string's own hash of the possibly lower-cased text.
        /// </summary>
        public int GetHashCode(string obj)
        {
            if (!IsCaseSensitive)
                obj = obj.ToLower();

            if (OblaRoContext.FileManager.TryGetUncPath(obj, out var uncPath))
                return _comparer.GetHashCode(uncPath);

            return obj.GetHashCode();
        }

        /// <summary>
        /// Null, empty and whitespace-only paths all count as equal to one another and unequal to
        /// any real path. For two real paths, both must either resolve to a UNC form or both fail
        /// to, so a resolvable mapped-drive path compared with a path that does not resolve is
        /// unequal even if both name the same file.
        /// </summary>
        public bool Equals(string path1, string path2)
        {
            var isEmpty1 = string.IsNullOrWhiteSpace(path1);
            var isEmpty2 = string.IsNullOrWhiteSpace(path2);

            if (isEmpty1 != isEmpty2)
                return false;

            if (isEmpty1)
                return true;

            var isUncPath1 = OblaRoContext.FileManager.TryGetUncPath(path1, out var uncPath1);
            var isUncPath2 = OblaRoContext.FileManager.TryGetUncPath(path2, out var uncPath2);

            if (isUncPath1 != isUncPath2)
                return false;

            // Only when both resolve are the UNC forms compared; when neither does, the original
            // strings are compared as given, with no normalisation of separators or trailing
            // slashes.
            if (isUncPath1 && isUncPath2)
            {
                path1 = uncPath1;
                path2 = uncPath2;
            }

            return _comparer.Equals(path1, path2);
        }

        #endregion

        #region IPathComparer implementation

        /// <summary>
        /// Answers whether two paths reach the same physical file, trying cheap checks first. Text
        /// equality returns true at once; differing file names, compared case-insensitively, return
        /// false before any disk access, so two hard links under different names never reach the
        /// identity check. Handles are opened only when both prepared paths are files.
        /// </summary>
        public bool IsSameFile(string path1, string path2)
        {
            var isEqual = Equals(path1, path2);

            if (isEqual)
                return true;

            if (string.IsNullOrWhiteSpace(path1) || string.IsNullOrWhiteSpace(path2))
                return false;

            var filename1 = Path.GetFileName(path1);
            var filename2 = Path.GetFileName(path2);

            if (!filename1.Equals(filename2, StringComparison.OrdinalIgnoreCase))
                return false;

            // prepare for comparisons
            path1 = OblaRoContext.FileManager.PreparePath(path1);
            path2 = OblaRoContext.FileManager.PreparePath(path2);

            var isFile1 = OblaRoContext.FileManager.IsFile(path1);
            var isFile2 = OblaRoContext.FileManager.IsFile(path2);

            if (isFile1 != isFile2)
                return false;

            // Directories with matching names also end here, because identity is only checked for
            // files.
            if (!isFile1) // both could be invalid
                return false;

            // Opens with read access and read/write sharing so files already open elsewhere can
            // still be inspected; a failed open raises the HRESULT of the last Win32 error instead
            // of returning false.
            using var file1 = Win32.Kernel32.CreateFile(
                path1,
                System.IO.FileAccess.Read,
                System.IO.FileShare.ReadWrite,
                IntPtr.Zero,
                System.IO.FileMode.Open,
                0,
                IntPtr.Zero);

            if (file1.IsInvalid)
                Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());

            using var file2 = Win32.Kernel32.CreateFile(
                path2,
                System.IO.FileAccess.Read,
                System.IO.FileShare.ReadWrite,
                IntPtr.Zero,
                System.IO.FileMode.Open,
                0,
                IntPtr.Zero);

            if (file2.IsInvalid)
                Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());

            var getInfo1 = Win32.Kernel32.GetFileInformationByHandle(file1, out var info1);

            if (!getInfo1)
                throw new System.IO.IOException("GetFileInformationByHandle has failed on " + path1);

            var getInfo2 = Win32.Kernel32.GetFileInformationByHandle(file2, out var info2);

            if (!getInfo2)
                throw new System.IO.IOException("GetFileInformationByHandle has failed on " + path2);

            // The volume serial plus the 64-bit file index, split into high and low halves,
            // identifies one file on its volume, so two paths to one file through different
            // directories, or a same-named hard link, compare equal.
            return ((info1.VolumeSerialNumber == info2.VolumeSerialNumber) &&
                    (info1.FileIndexHigh == info2.FileIndexHigh) &&
                    (info1.FileIndexLow == info2.FileIndexLow));
        }

        /// <summary>
        /// Unlike IsSameFile, skips the text and file-name checks and opens both paths directly, so
        /// directories are accepted and a missing path throws rather than returning false; only the
        /// volume serial numbers are compared.
        /// </summary>
        public bool IsSameVolume(string path1, string path2)
        {
            using var file1 = Win32.Kernel32.CreateFile(
                path1,
                System.IO.FileAccess.Read,
                System.IO.FileShare.ReadWrite,
                IntPtr.Zero,
                System.IO.FileMode.Open,
                (System.IO.FileAttributes)0x02000000, // FILE_FLAG_BACKUP_SEMANTICS, allows directories
                IntPtr.Zero);

            if (file1.IsInvalid)
                Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());

            using var file2 = Win32.Kernel32.CreateFile(
                path2,
                System.IO.FileAccess.Read,
                System.IO.FileShare.ReadWrite,
                IntPtr.Zero,
                System.IO.FileMode.Open,
                (System.IO.FileAttributes)0x02000000, // FILE_FLAG_BACKUP_SEMANTICS, allows directories
                IntPtr.Zero);

            if (file2.IsInvalid)
                Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());

            var getInfo1 = Win32.Kernel32.GetFileInformationByHandle(file1, out var info1);

            if (!getInfo1)
                throw new System.IO.IOException("GetFileInformationByHandle has failed on " + path1);

            var getInfo2 = Win32.Kernel32.GetFileInformationByHandle(file2, out var info2);

            if (!getInfo2)
                throw new System.IO.IOException("GetFileInformationByHandle has failed on " + path2);

            return (info1.VolumeSerialNumber == info2.VolumeSerialNumber);
        }

        /// <summary>
        /// A plain textual prefix test with the instance's comparison, not a directory-aware one:
        /// C:\Data2 begins with C:\Data here.
        /// </summary>
        public bool PathBeginsWith(string path, string beginsWith)
        {
            return path.StartsWith(beginsWith, _comparison);
        }

        #endregion
    }
}
