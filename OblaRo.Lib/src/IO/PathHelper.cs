using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using OblaRo.Collections;
using OblaRo.Extensions;

namespace OblaRo.IO
{
    /// <summary>
    /// Provides extended operations for working with file and directory paths.
    /// </summary>
    public static class PathHelper
    {
        #region Fields

        public static readonly char[] PathSeparators = new char[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
        public static readonly string PathSeparator = Path.DirectorySeparatorChar.ToString();

        /// <summary>
        /// Matches the Windows-reserved filename characters on every platform, so names stay
        /// portable.
        /// </summary>
        private static readonly Regex InvalidFileRegex = new Regex(string.Format("[{0}]", Regex.Escape("<>:\"/\\|?*")));

        #endregion // Fields

        #region Methods

        public static string EnsureTrailingSeparator(string folderPath)
        {
            // Adds exactly one platform separator without doubling an existing one. For example,
            // "C:\a" and "C:\a\" both give "C:\a\". Any trailing X in folderPath would also be
            // stripped.
            return Path.Combine(folderPath, "X").TrimEnd('X');
        }

        /// <summary>
        /// Determines if the specified string is an absolute path.
        /// </summary>
        /// <param name="path">A relative or absolute path</param>
        /// <returns>True if absolute, false if not.</returns>
        public static bool IsAbsolutePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path)
                || path.IndexOfAny(Path.GetInvalidPathChars()) != -1
                || !Path.IsPathRooted(path))
            {
                return false;
            }

            string pathRoot = Path.GetPathRoot(path);
            // A root of two characters or fewer, such as a bare drive letter or a lone backslash,
            // names no fixed folder, so it is rejected. The Unix root "/" is the one exception.
            if (pathRoot.Length <= 2 && pathRoot != "/") // Accounts for X:\ and \\UNCName\ paths that returns true if we don't check.
            {
                return false;
            }
            else if (pathRoot[0] != '\\' || pathRoot[1] != '\\') // Non UNC Path
            {
                return true;
            }
            else
            {
                // For example, "\\server\share\" gives true, while "\\server" gives false.
                return pathRoot.Trim('\\').IndexOf('\\') != -1; // A UNC Path as to have a server name AND a share name, (two components minimum)
            }
        }

        /// <summary>
        /// Cleans invalid file name characters within the specified filename string.
        /// Invalid characters are: \ / : * ? " < > |
        /// </summary>
        public static string SanitizeFilename(this string filename, char replaceInvalidCharsWith = '_', bool allowSpacesBeforeAfter = false)
        {
            if (filename == null)
            {
                return null;
            }

            // Each invalid character is replaced one for one, so the length is kept before
            // trimming.
            filename = InvalidFileRegex.Replace(filename, new string(replaceInvalidCharsWith, 1));
            if (!allowSpacesBeforeAfter)
            {
                filename = filename.Trim();
            }

            return filename;
        }

        /// <summary>
        /// Determines if the specified path has one of the specified file extensions.
        /// Extensions do not need to start with a period, but it is valid if they do.
        /// </summary>
        /// <param name="path">File path.</param>
        /// <param name="extension">First extension to validate against.</param>
        /// <param name="moreExtensions">Optional extra extensions to validate against.</param>
        /// <returns>True if the path ends with one of the specified extensions, false otherwise.</returns>
        public static bool HasExtension(string path, string extension, params string[] moreExtensions)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return false;
            }

            // Throws on a null extension. A null path returns false before this check.
            if (!extension.StartsWith("."))
            {
                extension = "." + extension;
            }

            if (path.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // The extra extensions are normalised the same way by the overload.
            return HasExtension(path, moreExtensions.AsReadOnlyArray());
        }

        /// <summary>
        /// Determines if the specified path has one of the specified file extensions.
        /// Extensions do not need to start with a period, but it is valid if they do.
        /// </summary>
        /// <param name="path">File path.</param>
        /// <param name="extensions">Extensions to validate against.</param>
        /// <returns>True if the path ends with one of the specified extensions, false otherwise.</returns>
        public static bool HasExtension(string path, IReadOnlyArray<string> extensions)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return false;
            }

            // Matching is on the end of the string, so ".xml" also matches "notes.backup.xml".
            extensions = extensions.SelectToReadOnly(e => e.StartsWith(".") ? e : "." + e);
            return extensions.Any(e => path.EndsWith(e, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Attempts to find existing files paths relative to the specified path. Some external applications  store
        /// relative file paths that may no longer exist when the external file is copied to another system. This method,
        /// along with an optional list of alternative file extensions, will check for alternative possibilities.
        /// This will only work if all files exist in the same folder.
        /// </summary>
        /// <param name="originalAbsolutePath">The original absolute path.</param>
        /// <param name="foundAbsolutePath">If non-null, the path to the first file found to exist.</param>
        /// <param name="alternateFileExtensions">Optional list of alternative file extensions to check.</param>
        /// <returns>True if a file was found, false otherwise.</returns>
        public static bool TryFindExistingPath(string originalAbsolutePath, out string foundAbsolutePath, IReadOnlyArray<string> alternateFileExtensions)
        {
            return TryFindExistingPath(Path.GetFileName(originalAbsolutePath), Path.GetDirectoryName(originalAbsolutePath), out foundAbsolutePath, alternateFileExtensions);
        }

        /// <summary>
        /// Attempts to find existing files paths relative to the specified path. Some external applications  store
        /// relative file paths that may no longer exist when the external file is copied to another system. This method,
        /// along with an optional list of alternative file extensions, will check for alternative possibilities.
        /// This will only work if all files exist in the same folder.
        /// </summary>
        /// <param name="originalFilename">The original filename.</param>
        /// <param name="searchFolder">The target folder to search in.</param>
        /// <param name="foundAbsolutePath">If non-null, the path to the first file found to exist.</param>
        /// <param name="alternateFileExtensions">Optional list of alternative file extensions to check.</param>
        /// <returns>True if a file was found, false otherwise.</returns>
        public static bool TryFindExistingPath(string originalFilename, string searchFolder, out string foundAbsolutePath, IReadOnlyArray<string> alternateFileExtensions)
        {
            if (string.IsNullOrWhiteSpace(searchFolder)
                || string.IsNullOrWhiteSpace(originalFilename))
            {
                foundAbsolutePath = String.Empty;
                return false;
            }

            // The found path is built from searchFolder, so a relative folder gives a relative
            // result.
            var absolutePath = Path.Combine(searchFolder, originalFilename);
            if (string.IsNullOrWhiteSpace(absolutePath))
            {
                foundAbsolutePath = String.Empty;
                return false;
            }

            // First check the original absolute path
            if (File.Exists(absolutePath))
            {
                foundAbsolutePath = absolutePath;
                return true;
            }

            // Next try using any alternative file extensions
            if (alternateFileExtensions != null
                 && alternateFileExtensions.Count > 0)
            {
                // Try adding each new extension one at a time before continuing on through the ranks of other app folders.
                foreach (var newFileExtension in alternateFileExtensions)
                {
                    // Change the extension and retry with no alternates, so the recursion stops
                    // after one level. Alternates are tried in list order, and the first hit wins.
                    if (TryFindExistingPath(Path.ChangeExtension(absolutePath, newFileExtension), out foundAbsolutePath, null))
                    {
                        return true;
                    }
                }
            }

            foundAbsolutePath = String.Empty;
            return false;
        }

        /// <summary>
        /// Collects matching files from every path, recursing fully into folders, in enumeration
        /// order. Duplicates in the input give duplicate results.
        /// </summary>
        public static IReadOnlyArray<string> FindTranscriptImportSources(IReadOnlyArray<string> paths)
        {
            var found = new List<string>();
            foreach (var path in paths)
            {
                FindTranscriptImportSources(path, found);
            }

            return found.AsReadOnlyArray();
        }

        private static void FindTranscriptImportSources(string path, List<string> found, int maxResults = int.MaxValue)
        {
            // Check if it's a folder and enumerate its children
            if (Directory.Exists(path))
            {
                try
                {
                    // Enumeration is lazy, so access errors may surface while iterating. That is
                    // why the try block wraps the loop and not just this call.
                    var subentries = Directory.EnumerateFileSystemEntries(path);
                    foreach (var subentry in subentries)
                    {
                        // maxResults is not passed down, so nested folders always use the
                        // unlimited default. The break only stops the current level.
                        FindTranscriptImportSources(subentry, found);
                        if (found.Count >= maxResults)
                        {
                            // No need to process futher, we found enough items
                            break;
                        }
                    }
                }
                catch (System.Runtime.InteropServices.COMException)
                {
                    // This can happen for special system folders; just ignore it and move along
                }
                catch (Exception e) when (e.Unwrap() is UnauthorizedAccessException)
                {
                    // This can happen for special system folders; just ignore it and move along
                }
            }
            else if (PathHelper.IsValidTranscriptImportSource(path))
            {
                found.Add(path);
            }
        }

        public static bool HasValidTranscriptImportSource(IReadOnlyArray<string> paths)
        {
            if (paths == null)
            {
                return false;
            }

            // Stops at the first path with a match, so it can be far cheaper than
            // FindTranscriptImportSources.
            return paths.Any<string>(HasValidTranscriptImportSource);
        }

        public static bool HasValidTranscriptImportSource(string path)
        {
            // Check if it's a folder and enumerate its children
            if (Directory.Exists(path))
            {
                try
                {
                    var subentries = Directory.EnumerateFileSystemEntries(path);
                    foreach (var subentry in subentries)
                    {
                        if (HasValidTranscriptImportSource(subentry))
                        {
                            return true;
                        }
                    }
                }
                catch (System.Runtime.InteropServices.COMException)
                {
                    // This can happen for special system folders; just ignore it and move along
                }
                catch (Exception e) when (e.Unwrap() is UnauthorizedAccessException)
                {
                    // This can happen for special system folders; just ignore it and move along
                }

                // A folder with no match, or one that cannot be read, counts as having no source.
                return false;
            }

            return IsValidTranscriptImportSource(path);
        }

        public static bool IsValidTranscriptImportSource(string path)
        {
            // Only the extension decides. The file's contents and even its existence are not
            // checked.
            return HasExtension(path, ".mdb", ".xml", ".cms");
        }

        #endregion // Methods
    }
}
