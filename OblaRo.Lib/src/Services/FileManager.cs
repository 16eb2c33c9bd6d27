using System.Collections.Concurrent;
using System.Net;
using System.Text.RegularExpressions;

namespace OblaRo.Services
{
    /// <summary>
    /// Provides OS-specific functionality for managing files and folders.
    /// </summary>
    public abstract partial class FileManager : ServiceBase, IFileManager
    {
        private readonly Lazy<INavigationService> _navigationService;
        private readonly Lazy<OblaRo.Media.IMediaContext> _mediaContext;

        private static readonly Regex IncrementableFolderName = CreateIncrementableFolderNameRegex();
        private static readonly Regex IncrementableFilename = CreateIncrementableFilenameRegex();

        private static ConcurrentDictionary<string, FileOperation> Operations { get; } = new ConcurrentDictionary<string, FileOperation>();


        #region Events
        /// <inheritdoc />
        public event EventHandler<FileEventArgs> FileOperationBegin;

        /// <inheritdoc />
        public event EventHandler<FileEventArgs> FileOperationEnd;
        #endregion

        /// <summary>
        /// Initializes a new <see cref="FileManager"/> instance.
        /// </summary>
        /// <param name="workList">Service that manages background tasks.</param>
        /// <param name="navigationService">Service that manages app UI navigation.</param>
        /// <param name="mediaContext">Services that provides access to the current media.</param>
        /// <param name="oblaRoContext">An <see cref="IOblaRoContext"/> instance.</param>
        protected FileManager(Threading.IWorkList workList, Lazy<INavigationService> navigationService, Lazy<OblaRo.Media.IMediaContext> mediaContext, Lazy<IOblaRoContext> oblaRoContext)
            : base(oblaRoContext)
        {
            _mediaContext = mediaContext;
            _navigationService = navigationService;
            CopyFileOp = new Threading.WorkOperation("Copy file", workList);
            DownloadOp = new Threading.WorkOperation("Download file", workList);
        }

        #region Properties
        /// <summary>
        /// Gets the work operation used for downloading files.
        /// </summary>
        protected Threading.WorkOperation DownloadOp { get; }

        /// <summary>
        /// Gets the work operation used for copying files.
        /// </summary>
        protected Threading.WorkOperation CopyFileOp { get; }

        /// <summary>
        /// Gets the service that provides access to the current media.
        /// </summary>
        protected OblaRo.Media.IMediaContext MediaContext => _mediaContext.Value;

        /// <summary>
        /// Gets the service that manages app UI navigation.
        /// </summary>
        protected INavigationService NavigationService => _navigationService.Value;

        /// <summary>
        /// Gets the application settings.
        /// </summary>
        public Settings.IAppSettings AppSettings => OblaRoContext.AppSettings;

        /// <summary>
        /// Gets the application paths.
        /// </summary>
        public IO.IPaths Paths => OblaRoContext.Paths;
        #endregion

        #region Shell functions
        /// <inheritdoc />
        public abstract bool OpenInShell(string path, bool openParentFolderIfMissing = false);

        /// <inheritdoc />
        public abstract bool OpenInDefaultApp(string path);
        #endregion

        #region General file/folder functions
        /// <inheritdoc />
        public bool TrySetReadOnly(bool isReadOnly, string filePath)
        {
            // Only existing files are handled. Any failure to change the attribute returns false
            // instead of throwing.
            if (!IsFile(filePath))
            {
                return false;
            }

            try
            {
                FileInfo fileInfo = new FileInfo(filePath);
                fileInfo.IsReadOnly = isReadOnly;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <inheritdoc />
        public bool CanWriteToFolder(string folderPath)
        {
            if (!IsFolder(folderPath))
            {
                return false;
            }

            // The temp name combines a fixed prefix with 6 hex characters of a new GUID, so
            // parallel probes are unlikely to collide.
            string tempFilename = "_oc_dbase_" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".tmp";
            string tempFilePath = Path.Combine(folderPath, tempFilename);
            string tempFileUniquePath = GetFirstAvailableFilePath(tempFilePath);

            try
            {
                // Being able to create the file is the proof of write access. The finally block
                // deletes it whether or not the create succeeded.
                using (File.Create(tempFileUniquePath))
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log.Info($"Error while writing to case folder: {ex.Message} ({ex.GetType().Name})", LogAspect.IO_Filesystem);
                return false;
            }
            finally
            {
                // A failed delete of the probe file is ignored so that it cannot change the
                // result.
                if (File.Exists(tempFileUniquePath))
                {
                    try
                    {
                        File.Delete(tempFileUniquePath);
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Replaces an existing file with the <paramref name="sourcePath"/> with timeout and retries.
        /// </summary>
        /// <param name="sourcePath">The path of the file to move.</param>
        /// <param name="destinationPath">The destination file path.</param>
        /// <param name="destinationBackupPath">If specified, the file path to which the original destination file should moved.</param>
        /// <param name="retryMilliseconds">The amount of time, in milliseconds, to wait before checking the file again that is in use. Highly recommended to be &gt;= 1000.</param>
        /// <param name="timeoutMilliseconds">The total amount of time, in milliseconds, OblaRo will wait for the file to be deleted. Highly recommended to be &gt;= 5s.</param>
        /// <returns>A task that can be awaited.</returns>
        public virtual async Task ReplaceWithRetries(string sourcePath, string destinationPath, string destinationBackupPath = null, int retryMilliseconds = 1000, int timeoutMilliseconds = 10000)
        {
            // A missing source file makes this a silent no-op rather than an error.
            if (!IsFile(sourcePath))
            {
                return;
            }

            sourcePath = PreparePath(sourcePath);
            destinationPath = PreparePath(destinationPath);

            if (destinationBackupPath != null)
            {
                destinationBackupPath = PreparePath(destinationBackupPath);
            }

            Func<Task> delegated = async () =>
            {
                // Both files are unloaded from the media context first, so the app's own open
                // handles do not block the replace.
                await this.MediaContext.UnloadMedia(sourcePath);
                await this.MediaContext.UnloadMedia(destinationPath);

                // File.Replace is tried only when both paths are on one volume. Any exception from
                // it falls through to the delete-and-move path below.
                if (Paths.Comparer.IsSameVolume(sourcePath, destinationPath))
                {
                    try
                    {
                        File.Replace(sourcePath, destinationPath, destinationBackupPath);
                        return;
                    }
                    catch (Exception)
                    {
                    }
                }

                bool useBackup = destinationBackupPath != null;

                // The old backup is deleted before the move because File.Move fails when the
                // target exists. The destination is then cleared so the final move can succeed.
                if (File.Exists(destinationPath))
                {
                    if (useBackup)
                    {
                        if (File.Exists(destinationBackupPath))
                        {
                            File.Delete(destinationBackupPath);
                        }
                        File.Move(destinationPath, destinationBackupPath);
                    }
                    else
                    {
                        File.Delete(destinationPath);
                    }
                }

                File.Move(sourcePath, destinationPath);
            };

            try
            {
                // The whole delegate is retried, including the unloads, every retryMilliseconds
                // until timeoutMilliseconds has passed.
                await TaskHelper.InvokeWithRetries(delegated,
                    ex =>
                    {
                        // Only with a debugger attached, the lock state of both files is logged.
                        // In "0100", the second digit is the source and the fourth is the
                        // destination, with 1 meaning locked.
                        if (Guard.IsDebuggerAttached)
                        {
                            int sourceLocked = IsFileLocked(sourcePath, checkWriteAccess: true) ? 1 : 0;
                            int destinationLocked = IsFileLocked(destinationPath, checkWriteAccess: true) ? 1 : 0;
                            string hr = $"0{sourceLocked}0{destinationLocked}";

                            Log.DebugOut($"{hr}: {ex.ToString()}");
                        }
                    },
                    retryMilliseconds, timeoutMilliseconds, int.MaxValue);

            }
            catch (IOException ex) when (ex.HResult == unchecked((int)0x80070020))
            {
                throw new IOException("The file can't be deleted because it is open in another program.", ex);
            }
        }

        /// <inheritdoc />
        public void Replace(string sourcePath, string destinationPath, string destinationBackupPath = null)
        {
            // A missing source is a silent no-op. The steps below are the retry version's steps
            // without the unloads and retries.
            if (!IsFile(sourcePath))
            {
                return;
            }

            sourcePath = PreparePath(sourcePath);
            destinationPath = PreparePath(destinationPath);

            if (destinationBackupPath != null)
            {
                destinationBackupPath = PreparePath(destinationBackupPath);
            }

            if (Paths.Comparer.IsSameVolume(sourcePath, destinationPath))
            {
                try
                {
                    File.Replace(sourcePath, destinationPath, destinationBackupPath);
                    return;
                }
                catch (Exception)
                {
                }
            }

            // When no backup path is given, the existing destination is deleted outright.
            bool useBackup = destinationBackupPath != null;

            if (File.Exists(destinationPath))
            {
                if (useBackup)
                {
                    if (File.Exists(destinationBackupPath))
                    {
                        File.Delete(destinationBackupPath);
                    }

                    File.Move(destinationPath, destinationBackupPath);
                }
                else
                {
                    File.Delete(destinationPath);
                }
            }

            File.Move(sourcePath, destinationPath);
            return;
        }

        /// <summary>
        /// Deletes an existing file at <paramref name="filePath"/> with timeout and retries.
        /// </summary>
        /// <param name="filePath">The path of the file to move.</param>
        /// <param name="retryMilliseconds">The amount of time, in milliseconds, to wait before checking the file again that is in use. Highly recommended to be &gt;= 1000.</param>
        /// <param name="timeoutMilliseconds">The total amount of time, in milliseconds, OblaRo will wait for the file to be deleted. Highly recommended to be &gt;= 5s.</param>
        /// <returns>A task that can be awaited.</returns>
        public virtual async Task DeleteWithRetries(string filePath, int retryMilliseconds = 1000, int timeoutMilliseconds = 10000)
        {
            // A missing file returns at once, so deleting an already deleted file is not an error.
            if (!IsFile(filePath))
            {
                return;
            }

            filePath = PreparePath(filePath);

            // The media is unloaded before each delete attempt so the app itself does not hold the
            // file.
            Func<Task> delegated = async () =>
            {
                await this.MediaContext.UnloadMedia(filePath);
                File.Delete(filePath);
            };

            try
            {
                await TaskHelper.InvokeWithRetries(delegated, null,
                    retryMilliseconds, timeoutMilliseconds, int.MaxValue);

            }
            catch (IOException ex) when (ex.HResult == unchecked((int)0x80070020))
            {
                throw new IOException("The file can't be deleted because it is open in another program.", ex);
            }
        }

        /// <inheritdoc />
        public virtual string PreparePath(string path, PathPrepareFlags options = PathPrepareFlags.None)
        {
            return path;
        }

        /// <inheritdoc />
        public virtual bool TryGetParentPath(string path, out string parentPath)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                parentPath = null;
                return false;
            }

            // SplitPath drops empty entries, so leading, trailing and doubled separators never
            // form a part.
            string[] parts = SplitPath(path);
            if (parts.Length < 2)
            {
                parentPath = null;
                return false;
            }

            // Keeps every part except the last one.
            parentPath = GetPartialPath(path, parts.Length - 1, out _);
            // Reports failure when the computed parent is the same path as the input.
            return !Paths.Comparer.Equals(path, parentPath);
        }

        /// <inheritdoc />
        public virtual string GetPartialPath(string path, int parts, out int totalPartCount)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                totalPartCount = 0;
                return string.Empty;
            }

            string[] splitPath = SplitPath(path);
            totalPartCount = splitPath.Length;

            // Zero parts yields an empty string, but totalPartCount is still set.
            if (parts == 0)
            {
                return string.Empty;
            }
            else if (parts < 0)
            {
                // A negative count takes that many parts from the end. "a/b/c" with -2 gives
                // "b/c".
                int numParts = -parts;
                int skip = splitPath.Length - numParts;
                return string.Join(IO.PathHelper.PathSeparator, splitPath, startIndex: skip, count: numParts);
            }
            else
            {
                // Splitting removes the leading double separator of a UNC path, so it is put back
                // on the first part.
                if (IsUncPath(path))
                {
                    // Making sure the UNC path doesn't get accidentally shortened
                    splitPath[0] = IO.PathHelper.PathSeparator + IO.PathHelper.PathSeparator + splitPath[0];
                }

                // A positive count takes that many parts from the start, joined with the app's
                // separator.
                return string.Join(IO.PathHelper.PathSeparator, splitPath, startIndex: 0, count: parts);
            }
        }

        /// <inheritdoc />
        public virtual string GetCommonDirectory(IEnumerable<string> paths)
        {
            // A null or empty sequence returns null, not an empty string.
            int count = paths?.Count() ?? 0;
            if (count == 0)
            {
                return null;
            }

            List<string> uncPaths = new List<string>();
            foreach (string unparsed in paths)
            {
                if (TryGetUncPath(unparsed, out string uncPath))
                {
                    uncPaths.Add(uncPath);
                }
            }

            // A mix of paths that resolve to UNC form and paths that do not has no common
            // directory, so the result is null.
            if (uncPaths.Count != count && uncPaths.Count != 0)
            {
                return null;
            }

            // When every path resolves, the UNC forms are compared instead of the originals.
            if (uncPaths.Count > 0)
            {
                paths = uncPaths;
            }

            // Duplicates are removed with the path comparer first, so equal paths written
            // differently count once.
            paths = paths.SelectDistinctToArray(Paths.Comparer);

            // Tries prefix lengths from the shortest path's length down to 0 and keeps the longest
            // prefix shared by all paths, compared with the path comparer, that ends at a folder
            // boundary. "C:\ab\x" and "C:\ac\y" give "C:", then a separator is appended. A single
            // path gives its folder.
            string match = Enumerable.Range(0, paths.Min(s => s.Length) + (paths.Count() > 1 ? 1 : 0))
                                .Reverse()
                                .Select(len => new
                                {
                                    len,
                                    possibleMatch = paths.First().Substring(0, len)
                                })
                                .Where(a => a.len == 0 || paths.All(f => Paths.Comparer.Equals(f.Substring(0, a.len), a.possibleMatch) &&
                                    (f.Length == a.len || IO.PathHelper.PathSeparators.Contains(f[a.len]))))
                                .Select(a => a.possibleMatch)
                                .First();

            return match + Path.DirectorySeparatorChar;
        }

        /// <inheritdoc />
        public virtual bool TryGetUncPath(string path, out string uncPath)
        {
            uncPath = string.Empty;
            return false;
        }

        /// <inheritdoc />
        public virtual bool IsRelativePath(string parentFolderPath, string fileOrFolderPath) =>
            TryGetRelativePath(parentFolderPath, fileOrFolderPath, out _);

        /// <inheritdoc />
        public virtual bool TryGetRelativePath(string parentFolderPath, string subFileOrFolderPath, out string relativePath)
        {
            relativePath = string.Empty;
            if (string.IsNullOrEmpty(parentFolderPath) || string.IsNullOrEmpty(subFileOrFolderPath))
            {
                return false;
            }

            // Mapped drive paths (e.g., Z:\) and UNC paths (e.g., \\server01\x) will not match, even if they are 
            // the same directory
            bool isParentMapped = TryGetUncPath(parentFolderPath, out string uncPath);
            bool isSubMapped = TryGetUncPath(subFileOrFolderPath, out string uncFilePath);
            // A path that maps to UNC and one that does not are never treated as related.
            if (isParentMapped != isSubMapped)
            {
                return false;
            }
            else if (isParentMapped && isSubMapped)
            {
                parentFolderPath = uncPath;
                subFileOrFolderPath = uncFilePath;
            }

            // Exact match?
            if (Paths.Comparer.PathBeginsWith(subFileOrFolderPath, parentFolderPath))
            {
                // The parent's length is cut off and TrimPath drops the leading separator. "C:\a"
                // and "C:\a\b\c.txt" give "b\c.txt".
                relativePath = TrimPath(subFileOrFolderPath?[parentFolderPath.Length..]);
                return true;
            }

            // Root folder won't begin with child folder
            if (Paths.Comparer.PathBeginsWith(parentFolderPath, subFileOrFolderPath))
            {
                return false;
            }

            string validFilePath = subFileOrFolderPath;

            // Find at least one child file if `context` represents a folder, so we can compare paths
            if (IsFolder(validFilePath))
            {
                string path = Directory.EnumerateFiles(validFilePath).FirstOrDefault();
                if (path == null)
                {
                    return false;
                }

                validFilePath = path;
            }

            if (!IsFile(validFilePath))
            {
                return false;
            }

            // Reverse the remainder of the directory path and reverse the file path (so we're starting at the root in both cases)
            string[] rparentFolderPath = SplitPath(parentFolderPath).Reverse().ToArray();
            string[] rvalidFilePath = SplitPath(validFilePath).Reverse().ToArray();

            // Starting at the root, compare the two paths until we find where they part ways
            // For example, "A/B/C" versus "A/B/C/D" won't match because the continue-condition `rvalidFilePath.Length < rparentFolderPath.Length` will never be met
            // Also, "A/B/C/" becomes reversed with a preceding empty item: [0] = "", [1] = "C".... 
            List<string> parts = new List<string>();
            int skippedRoot = 0;
            for (int i = 0; i < rparentFolderPath.Length && i < rvalidFilePath.Length; i++)
            {
                if (!Paths.Comparer.Equals(rvalidFilePath[i], rparentFolderPath[skippedRoot]))
                {
                    if (skippedRoot > 0)
                    {
                        break;
                    }

                    parts.Insert(0, rvalidFilePath[i]);
                    continue;
                }

                skippedRoot++;
            }

            // We need a valid root file to retrace our steps -- this ensures the root paths match
            string separator = IO.PathHelper.PathSeparator.ToString();
            string firstPart = Path.Combine(parentFolderPath, string.Join(separator, parts));
            // The candidate rebuilt under the parent must be an existing file and the same file as
            // the one found. Otherwise the roots are taken to differ.
            if (!IsFile(firstPart) || !Paths.Comparer.IsSameFile(firstPart, validFilePath))
            {
                return false;
            }

            // `context` could have been a file path that matches a sub folder
            string[] rsubFileOrFolderPath = SplitPath(subFileOrFolderPath).Reverse().ToArray();

            string root = rparentFolderPath.First();
            List<string> p = new List<string>();
            foreach (string subPart in rsubFileOrFolderPath)
            {
                // Collects sub path parts from the end until the parent's last part is reached.
                // The collected parts form the relative path.
                if (Paths.Comparer.Equals(subPart, root))
                {
                    break;
                }

                p.Insert(0, subPart);
            }

            relativePath = string.Join(IO.PathHelper.PathSeparator, p);
            return true;
        }

        /// <inheritdoc />
        public virtual bool IsUncPath(string path)
        {
            // A UNC path needs at least 3 characters. It starts with exactly two separators
            // followed by a non-separator, as in "\\srv".
            if (path is not { Length: >= 3 })
            {
                return false;
            }

            return path[0].EqualsAny(IO.PathHelper.PathSeparators)
                   && path[1].EqualsAny(IO.PathHelper.PathSeparators)
                   && path[2].EqualsAny(IO.PathHelper.PathSeparators) == false;
        }

        /// <inheritdoc />
        public virtual bool IsVolume(string path)
        {
            // A volume is an existing folder with no separator left after trimming. "D:\" trims to
            // "D:".
            return IsFolder(path) && TrimPath(path).IndexOfAny(IO.PathHelper.PathSeparators) == -1;
        }

        /// <inheritdoc />
        public virtual bool IsFolder(string path)
        {
            if (!string.IsNullOrWhiteSpace(path))
            {
                path = PreparePath(path);

                if (Directory.Exists(path))
                {
                    // Directory.Exists is already true here, and the attribute check also requires
                    // the Directory flag.
                    var attributes = File.GetAttributes(path);
                    return (attributes & FileAttributes.Directory) == FileAttributes.Directory;
                }
            }

            return false;
        }

        /// <inheritdoc />
        public bool IsFolderValidOrCreateable(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return false;
            }

            // A volume root counts as valid even though it cannot be created.
            if (IsFolder(path) || IsVolume(path))
            {
                return true;
            }

            if (IsFile(path))
            {
                return false;
            }

            // The method recurses up to the nearest existing folder. Any file along the way, or
            // running out of parents, makes the path invalid.
            if (!TryGetParentPath(path, out string parentPath))
            {
                return false;
            }

            return IsFolderValidOrCreateable(parentPath);
        }

        /// <inheritdoc />
        public virtual bool IsFile(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return false;
            }

            path = PreparePath(path);

            if (!File.Exists(path))
            {
                return false;
            }

            return true;
        }

        /// <inheritdoc />
        public bool IsMediaPath(string path, Models.MediaType mediaType)
        {
            return mediaType switch
            {
                Models.MediaType.Audiovisual or Models.MediaType.AudiovisualSegment => IsVideoPath(path) || IsAudioPath(path),
                Models.MediaType.Document or Models.MediaType.Page => IsImagePath(path) || IsPdfPath(path),
                Models.MediaType.Treatment => IsXmlPath(path),
                _ => false
            };
        }
        #endregion

        #region File types
        /// <inheritdoc />
        public bool IsSqlitePath(string path) => IO.PathHelper.HasExtension(path, ".sqlite", ".db");

        /// <inheritdoc />
        public bool IsVideoPath(string path) => IO.PathHelper.HasExtension(path, AppSettings.RegistrationSettings.VideoFileExtensions);

        /// <inheritdoc />
        public bool IsAudioPath(string path) => IO.PathHelper.HasExtension(path, AppSettings.RegistrationSettings.AudioFileExtensions);

        /// <inheritdoc />
        public bool IsImagePath(string path) => IO.PathHelper.HasExtension(path, AppSettings.RegistrationSettings.ImageFileExtensions);

        /// <inheritdoc />
        public bool IsMpeg4Path(string path) => IO.PathHelper.HasExtension(path, ".mp4", ".mpeg4");

        /// <inheritdoc />
        public bool IsSubRipPath(string path) => IO.PathHelper.HasExtension(path, ".srt");

        /// <inheritdoc />
        public bool IsTextPath(string path) => IO.PathHelper.HasExtension(path, ".txt", ".text");

        /// <inheritdoc />
        public bool IsTextMapPath(string path) => IO.PathHelper.HasExtension(path, ".csv");

        /// <inheritdoc />
        public bool IsXmlPath(string path) => IO.PathHelper.HasExtension(path, ".xml");

        /// <inheritdoc />
        public bool IsPackagePath(string path) => IO.PathHelper.HasExtension(path, ".ocp");

        /// <inheritdoc />
        public bool IsSvgPath(string path) => IO.PathHelper.HasExtension(path, ".svg");

        /// <inheritdoc />
        public bool IsTiffPath(string path) => IO.PathHelper.HasExtension(path, ".tif", ".tiff");

        /// <inheritdoc />
        public bool IsPdfPath(string path) => IO.PathHelper.HasExtension(path, ".pdf");

        /// <inheritdoc />
        public bool IsMdbPath(string path) => IO.PathHelper.HasExtension(path, ".mdb");

        /// <inheritdoc />
        public bool IsMsJetPath(string path) => IO.PathHelper.HasExtension(path, ".mdb", ".cms");

        /// <inheritdoc />
        public bool IsWorkspacePath(string path) => IO.PathHelper.HasExtension(path, ".ocws");
        #endregion

        #region Dialog functions
        /// <inheritdoc />
        public IO.IFileFilter GetFileFilter(Models.IRecordWithFile record)
        {
            ArgumentNullException.ThrowIfNull(record);

            // The record's extension is lowercased without its dot. "clip.MOV" becomes "mov", and
            // it is put first when the settings do not list it.
            string devFilenameExt = Path.GetExtension(record.Filename).ToLower().TrimStart('.');
            string[] devExts = AppSettings.RegistrationSettings.AudiovisualFileExtensions.ToArray();
            if (!devExts.Contains(devFilenameExt, StringComparer.OrdinalIgnoreCase))
            {
                devExts = devExts.Prepend(devFilenameExt).ToArray();
            }

            IO.IFileFilter filter;
            // Only deposition segments get the audiovisual filter. All other records allow all
            // files.
            if (record is Models.DepositionSegment)
            {
                filter = new IO.FileFilter("Audiovisual files", devExts);
            }
            else
            {
                filter = IO.FileFilter.AllFiles;
            }

            return filter;
        }

        /// <inheritdoc />
        public IO.IFileFilter GetFileFilter(IO.Import.ImportFormat format)
        {
            IO.IFileFilter filter;

            switch (format)
            {
                case IO.Import.ImportFormat.MediaNames:
                case IO.Import.ImportFormat.MediaNamesAsText:
                case IO.Import.ImportFormat.MediaBatesNumbers:
                case IO.Import.ImportFormat.MediaBatesNumbersAsText:
                case IO.Import.ImportFormat.DesignationScriptsAsText:
                case IO.Import.ImportFormat.MediaScriptsAsText:
                case IO.Import.ImportFormat.NotebooksAsText:
                    {
                        IO.FileFilterList list = new IO.FileFilterList();
                        list.Add(new IO.FileFilter("Text files", ".txt"));
                        // Every list ends with a default FileFilter after the specific ones.
                        list.Add(new IO.FileFilter());
                        filter = list;
                        break;
                    }


                case IO.Import.ImportFormat.DesignationScriptsTextMap:
                    {
                        IO.FileFilterList list = new IO.FileFilterList();
                        list.Add(new IO.FileFilter("TextMap annotation files", ".csv"));
                        list.Add(new IO.FileFilter());
                        filter = list;
                        break;
                    }

                case IO.Import.ImportFormat.DesignationScriptsAsXml:
                    {
                        IO.FileFilterList list = new IO.FileFilterList();
                        list.Add(new IO.FileFilter("Designation list XML files", ".xml"));
                        list.Add(new IO.FileFilter());
                        filter = list;
                        break;
                    }

                case IO.Import.ImportFormat.MediaScriptsAsXml:
                    {
                        IO.FileFilterList list = new IO.FileFilterList();
                        list.Add(new IO.FileFilter("Media script XML files", ".xml"));
                        list.Add(new IO.FileFilter());
                        filter = list;
                        break;
                    }

                case IO.Import.ImportFormat.TimelineScriptsAsXml:
                    {
                        IO.FileFilterList list = new IO.FileFilterList();
                        list.Add(new IO.FileFilter("Timeline XML files", ".xml"));
                        list.Add(new IO.FileFilter());
                        filter = list;
                        break;
                    }

                case IO.Import.ImportFormat.NotebooksAsXml:
                    {
                        IO.FileFilterList list = new IO.FileFilterList();
                        list.Add(new IO.FileFilter("Notebook XML files", ".xml"));
                        list.Add(new IO.FileFilter());
                        filter = list;
                        break;
                    }

                case IO.Import.ImportFormat.TranscriptsAsSanction:
                    {
                        IO.FileFilterList list = new IO.FileFilterList();
                        list.Add(new IO.FileFilter("MDB transcripts", ".mdb"));
                        list.Add(new IO.FileFilter());
                        filter = list;
                        break;
                    }

                case IO.Import.ImportFormat.TranscriptsAsText:
                    {
                        IO.FileFilterList list = new IO.FileFilterList();
                        list.Add(new IO.FileFilter("ASCII transcripts", ".txt"));
                        list.Add(new IO.FileFilter());
                        filter = list;
                        break;
                    }

                case IO.Import.ImportFormat.TranscriptsAsXml:
                    {
                        IO.FileFilterList list = new IO.FileFilterList();
                        list.Add(new IO.FileFilter("Transcript XML files", ".xml"));
                        list.Add(new IO.FileFilter());
                        filter = list;
                        break;
                    }

                case IO.Import.ImportFormat.TranscriptsAsSubRip:
                    {
                        IO.FileFilterList list = new IO.FileFilterList();
                        list.Add(new IO.FileFilter("SubRip closed caption files", ".srt"));
                        list.Add(new IO.FileFilter());
                        filter = list;
                        break;
                    }

                case IO.Import.ImportFormat.TranscriptsAsWord:
                    {
                        IO.FileFilterList list = new IO.FileFilterList();
                        list.Add(new IO.FileFilter("MS Word documents", ".docx"));
                        list.Add(new IO.FileFilter());
                        filter = list;
                        break;
                    }

                case IO.Import.ImportFormat.DesignationScripts:
                    {
                        IO.FileFilterList list = new IO.FileFilterList();
                        list.Add(new IO.FileFilter("All designation files", ".xml", ".csv", ".txt"));
                        list.Add(new IO.FileFilter("Designation list XML files", ".xml"));
                        list.Add(new IO.FileFilter("TextMap annotation files", ".csv"));
                        list.Add(new IO.FileFilter("Text files", ".txt"));
                        list.Add(new IO.FileFilter());
                        filter = list;
                        break;
                    }

                case IO.Import.ImportFormat.MediaScripts:
                    {
                        IO.FileFilterList list = new IO.FileFilterList();
                        list.Add(new IO.FileFilter("All media script files", ".xml", ".txt"));
                        list.Add(new IO.FileFilter("Media script XML files", ".xml"));
                        list.Add(new IO.FileFilter("Text files", ".txt"));
                        list.Add(new IO.FileFilter());
                        filter = list;
                        break;
                    }

                case IO.Import.ImportFormat.Notebooks:
                    {
                        IO.FileFilterList list = new IO.FileFilterList();
                        list.Add(new IO.FileFilter("All motebook files", ".ocp", ".txt", ".xml"));
                        list.Add(new IO.FileFilter("Notebook package files", ".ocp"));
                        list.Add(new IO.FileFilter("Notebook XML files", ".xml"));
                        list.Add(new IO.FileFilter("Text files", ".txt"));
                        list.Add(new IO.FileFilter());
                        filter = list;
                        break;
                    }

                case IO.Import.ImportFormat.Transcripts:
                    {
                        IO.FileFilterList list = new IO.FileFilterList();
                        list.Add(new IO.FileFilter("All transcript files", ".xml", ".txt", ".mdb", ".cms", ".docx", ".srt"));
                        list.Add(new IO.FileFilter("Transcript XML files", ".xml"));
                        list.Add(new IO.FileFilter("ASCII transcripts", ".txt"));
                        list.Add(new IO.FileFilter("MDB transcripts", ".mdb"));
                        list.Add(new IO.FileFilter("CMS transcripts", ".cms"));
                        list.Add(new IO.FileFilter("MS Word documents", ".docx"));
                        list.Add(new IO.FileFilter("SubRip closed caption files", ".srt"));
                        list.Add(new IO.FileFilter());
                        filter = list;
                        break;
                    }

                default:
                    filter = new IO.FileFilter();
                    break;
            }

            return filter;
        }
        #endregion

        #region Output file path functions
        /// <inheritdoc />
        public async Task<OutputFilePathConfirmationResult> ConfirmOutputFilePath(string folderPath, string filename, bool showApplyToAll, bool confirmBeforeOverwrite, PathConflictHandling pathConflictHandling = PathConflictHandling.Unknown, IReadOnlyArray<string> disallowedPaths = null)
        {
            // A null disallow list is treated as empty.
            disallowedPaths ??= ReadOnlyArray<string>.Empty;

            // Get a proposed available filename in case the suggested one is in use
            filename = IO.PathHelper.SanitizeFilename(filename);
            string filePath = Path.Combine(folderPath, filename);
            string goodPath = GetFirstAvailableFilePath(filePath, disallowedPaths);

            // An unchanged path means the requested name is free and not disallowed.
            if (Paths.Comparer.Equals(filePath, goodPath))
            {
                // File doesn't yet exist and isn't explicitly disallowed
                return new OutputFilePathConfirmationResult(filePath, pathConflictHandling);
            }

            // Ensure the file-in-use error never happens
            if (!IsFile(filePath))
            {
                return new OutputFilePathConfirmationResult(goodPath, pathConflictHandling);
            }

            PathConflictHandling resultConflictHandling = pathConflictHandling;

            // Won't be using Unknown (0) again after this
            if (pathConflictHandling == PathConflictHandling.Unknown && !confirmBeforeOverwrite)
            {
                // Explicitly overwrite file
                pathConflictHandling = PathConflictHandling.OverwriteExisting;
            }

            if (pathConflictHandling == PathConflictHandling.Unknown)
            {
                // Show dialog

                var msg = NavigationService.CreateMessageDialog();
                string body = "A file already exists at the following location:" + Str.Nl2
                                                                                 + filePath + Str.Nl2
                                                                                 + "Do you want to overwrite the existing file?";

                msg.Icon = MessageBoxIcon.Warning;
                msg.ButtonOrder = MessageBoxButtonOrder.YesNoCancel;
                msg.ApplyToAll = false;
                msg.IsApplyToAllVisible = showApplyToAll;
                msg.Configure(body, "Confirm Overwrite", "Overwrite", "Keep Both", "Cancel");

                DialogResult dialogResult = await msg.ShowDialog();

                // Cancel aborts the whole operation by throwing OperationCanceledException.
                if (dialogResult == DialogResult.Cancel)
                {
                    throw new OperationCanceledException();
                }

                if (dialogResult == DialogResult.Yes)
                {
                    pathConflictHandling = PathConflictHandling.OverwriteExisting;
                }
                else
                {
                    pathConflictHandling = PathConflictHandling.IncrementPath;
                }

                // Only with Apply To All does the chosen handling go back to the caller for later
                // files. Otherwise the caller keeps asking.
                if (msg.ApplyToAll)
                {
                    resultConflictHandling = pathConflictHandling;
                }
            }

            if (pathConflictHandling == PathConflictHandling.IncrementPath)
            {
                return new OutputFilePathConfirmationResult(goodPath, resultConflictHandling);
            }

            // Delete failures for access or IO reasons are ignored, and the original path is
            // returned anyway.
            if (IsFile(filePath))
            {
                try
                {
                    File.Delete(filePath);
                }
                catch (UnauthorizedAccessException)
                {
                }
                catch (IOException)
                {
                }
            }

            return new OutputFilePathConfirmationResult(filePath, resultConflictHandling);
        }

        /// <inheritdoc />
        public string GetFirstAvailableFilePath(string filePath, IReadOnlyArray<string> disallowedFilePaths = null)
        {
            disallowedFilePaths ??= ReadOnlyArray<string>.Empty;

            // A path counts as available only if no file or folder exists there and it is not in
            // the disallowed list, compared with the app's path comparer.
            bool isAvailable(string path)
            {
                return !IsFile(path) && !IsFolder(path) && !disallowedFilePaths.Any(d => Paths.Comparer.Equals(path, d));
            };

            string folderPath = Path.GetDirectoryName(filePath);
            // The filename is sanitized before the check, so the returned path can differ from the
            // input even when nothing is in the way.
            string filename = IO.PathHelper.SanitizeFilename(Path.GetFileName(filePath));
            filePath = Path.Combine(folderPath, filename);

            string filenameNoExt = Path.GetFileNameWithoutExtension(filename);
            string fileExt = Path.GetExtension(filename);

            if (isAvailable(filePath))
            {
                return filePath;
            }

            // Detect and remove previously added increment
            Match match = IncrementableFilename.Match(filename);
            if (match.Success)
            {
                // The number group is preceded by " (", so cutting at its index minus 2 strips the
                // old increment. For "Report (3).pdf" the number sits at index 8, and Substring(0,
                // 6) gives "Report".
                filenameNoExt = filename.Substring(0, match.Groups["num"].Index - 2);
            }

            // Keep trying an example like "Filename (3).ext" until a unique one is found
            int index = 2;
            do
            {
                filePath = Path.Combine(folderPath, $"{filenameNoExt} ({index}){fileExt}");
                index++;
            }
            while (!isAvailable(filePath));

            return filePath;
        }

        /// <inheritdoc />
        public string GetFirstAvailableFolderPath(string folderPath, IReadOnlyArray<string> disallowedFolderPaths = null)
        {
            disallowedFolderPaths ??= ReadOnlyArray<string>.Empty;

            // Folders use the same availability rule as files. An existing file with the folder's
            // name also blocks the name.
            bool isAvailable(string path)
            {
                return !IsFile(path) && !IsFolder(path) && !disallowedFolderPaths.Any(d => Paths.Comparer.Equals(path, d));
            };

            string folderName = IO.PathHelper.SanitizeFilename(Path.GetFileName(folderPath));
            string basePath = Path.GetDirectoryName(folderPath);
            folderPath = Path.Combine(basePath, folderName);

            if (isAvailable(folderPath))
            {
                return folderPath;
            }

            // Detect and remove previously added increment
            Match match = IncrementableFolderName.Match(folderName);
            if (match.Success)
            {
                // Same stripping as for files. For "Folder (4)" the number is at index 8, which
                // leaves "Folder" before renumbering from 2.
                folderName = folderName.Substring(0, match.Groups["num"].Index - 2);
            }

            // Keep trying an example like "Folder (2)" until a unique one is found
            int index = 2;
            do
            {
                folderPath = Path.Combine(basePath, $"{folderName} ({index})");
                index++;
            }
            while (!isAvailable(folderPath));

            return folderPath;
        }
        #endregion

        #region File operations
        /// <inheritdoc />
        public void EnsureFolder(string folderPath)
        {
            // Null or whitespace paths fail the guard before any file system call.
            _ = Guard.IsNotNullOrWhiteSpace(folderPath);

            string preparedPath = PreparePath(folderPath);
            if (IsFolder(preparedPath))
            {
                // Folder exists, nothing more to do here.
                return;
            }

            bool isFile = IsFile(preparedPath);
            // An existing file at the path makes the guard fail, and the directory is never
            // created.
            _ = Guard.IsFalse(isFile);
            Directory.CreateDirectory(preparedPath);
        }

        /// <summary>
        /// Copies a file from <paramref name="sourcePath"/> to <paramref name="destinationPath"/>; this destination must not exist.
        /// </summary>
        /// <param name="sourcePath">The path of the file to move.</param>
        /// <param name="destinationPath">The destination path of the file.</param>
        /// <param name="status">A cancellation handle.</param>
        /// <returns>
        /// A task that can be awaited.
        /// </returns>
        public Task CopyFile(string sourcePath, string destinationPath, Threading.IExecutionStatus status = null)
        {
            return CopyFiles(ReadOnlyArray.AsReadOnlyArrayOf(new PathChange(sourcePath, destinationPath)), status);
        }

        /// <summary>
        /// Copies one or more files from one path to another in a batch.
        /// </summary>
        /// <param name="paths">An array of <see cref="PathChange"/> instances.</param>
        /// <param name="status">A cancellation handle.</param>
        /// <returns>
        /// A task that can be awaited.
        /// </returns>
        public async Task CopyFiles(IReadOnlyArray<PathChange> paths, Threading.IExecutionStatus status = null)
        {
            using var token = CopyFileOp.CreateToken();

            await token.Run(
                paths,
                CopyFilesInternal,
                Threading.ExecutionHint.None,
                0,
                status
            );
        }

        /// <summary>
        /// Copies one or more files from one path to another in a batch.
        /// </summary>
        /// <param name="paths">An array of <see cref="PathChange"/> instances.</param>
        /// <param name="status">An object used to cancel or monitor the execution state.</param>
        /// <returns>
        /// A task that can be awaited.
        /// </returns>
        protected Task CopyFilesInternal(IReadOnlyArray<PathChange> paths, Threading.IExecutionStatus status)
        {
            // Each file gets an equal share of the overall progress, whatever its size. With 4
            // files each share is 0.25, so the third file half copied reports 0.5 + 0.25 × 0.5 =
            // 0.625.
            float inc = 1f / paths.Count;
            float ofs = 0;

            foreach (var path in paths)
            {
                string sourcePath = path.From;
                string destinationPath = path.To;

                _ = Guard.IsNotNullOrWhiteSpace(sourcePath);
                _ = Guard.IsNotNullOrWhiteSpace(destinationPath);

                sourcePath = PreparePath(sourcePath);
                destinationPath = PreparePath(destinationPath);

                bool sourceExists = IsFile(sourcePath);
                _ = Guard.IsTrue(sourceExists);

                status.Message = $"Copying \"{Path.GetFileName(sourcePath)}\"...";

                // Copying a file onto itself is treated as already done, and the batch moves on to
                // the next pair.
                if (Paths.Comparer.IsSameFile(sourcePath, destinationPath))
                {
                    ofs += inc;
                    status.SetPercentComplete(ofs);
                    continue;
                }

                // A 1 MiB buffer (1 << 20 = 1,048,576 bytes) is reused for every block of this
                // file.
                var buffer = new byte[1 << 20];

                using var source = new FileStream(sourcePath, FileMode.Open, FileAccess.Read);
                long totalBytes = source.Length;

                // CreateNew throws an IOException when the destination already exists, so this
                // method never overwrites a file.
                using var destination = new FileStream(destinationPath, FileMode.CreateNew, FileAccess.Write);

                long progressBytes = 0;
                int bytesRead = 0;

                // For an empty source the loop body never runs, so the progress division by a zero
                // length is never reached.
                while ((bytesRead = source.Read(buffer, 0, buffer.Length)) > 0)
                {
                    progressBytes += bytesRead;

                    // Cancellation is checked after a block is read but before it is written. The
                    // partial destination is closed and deleted, and delete failures are ignored.
                    if (status.CancellationToken.IsCancellationRequested)
                    {
                        // Cancellation requested, clean up now

                        try
                        {
                            destination.Flush();
                            destination.Close();
                            File.Delete(destinationPath);
                        }
                        catch (UnauthorizedAccessException)
                        {
                            // Intentionally left blank
                        }
                        catch (IOException)
                        {
                            // Intentionally left blank
                        }

                        break;
                    }

                    destination.Write(buffer, 0, bytesRead);

                    float progressFactor = (float)progressBytes / totalBytes;
                    status.SetPercentComplete(ofs + inc * progressFactor);
                }

                // The offset moves on by one share once a file is finished, so the next file's
                // progress starts where this one ended.
                ofs += inc;
            }

            status.SetPercentComplete(1);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Downloads a file from the web to a local file.
        /// </summary>
        /// <param name="url">The <see cref="Uri"/> to retrieve.</param>
        /// <param name="destination">The local path to store the file.</param>
        /// <param name="timeoutSeconds">The amount of time, in seconds, to wait for the HTTP response.</param>
        /// <param name="status">The status to use.</param>
        /// <returns>A task that can be awaited.</returns>
        public async Task DownloadFile(string url, string destination, int timeoutSeconds = 1800, Threading.IExecutionStatus status = null)
        {
            var timeoutArg = TimeSpan.FromSeconds(timeoutSeconds);
            var changeArg = new UriChange(url, destination);

            // With a caller-supplied status, the download runs synchronously on the calling thread
            // and the returned task is already complete.
            if (status != null)
            {
                // Caller is handling background work, we're running in the foreground
                DownloadFileInternal(changeArg, timeoutArg, status);
            }
            else
            {
                // Do background work here
                using var token = DownloadOp.CreateToken();
                // Without a status, the work runs through the download work operation, which
                // supplies its own status.
                await token.Run(s => DownloadFileInternal(changeArg, timeoutArg, s));
            }
            return;
        }

        /// <inheritdoc />
        public bool IsFileInUse(string path)
        {
            if (TryGetUncPath(path, out string uncPath))
            {
                path = uncPath;
            }

            // Operations are keyed by the UNC form when one exists, so a mapped drive path and its
            // UNC path find the same entry.
            if (path == null || !Operations.TryGetValue(path, out var op))
            {
                return false;
            }

            // An entry that is present but completed counts as not in use.
            return !op.IsCompleted;
        }

        /// <inheritdoc />
        public bool IsFileLocked(string path, bool checkWriteAccess = false)
        {
            try
            {
                if (path == null)
                {
                    return false;
                }

                path = PreparePath(path);
                if (!File.Exists(path))
                {
                    return false;
                }

                // The write check asks for exclusive read/write access, so any other open handle
                // makes the file count as locked. The read check only fails against writers.
                var fileAccess = checkWriteAccess ? FileAccess.ReadWrite : FileAccess.Read;
                var fileShare = checkWriteAccess ? FileShare.None : FileShare.Read;

                // If the open succeeds, the file is not locked. Only an IOException counts as
                // locked, and other exceptions propagate.
                using var file = new FileStream(path, FileMode.Open, fileAccess, fileShare);
                return false;
            }
            catch (IOException)
            {
                return true;
            }
        }

        /// <inheritdoc />
        public IFileOperation BeginFileOperation(IO.IFile file, Action<IO.IFile> onEnd = null)
        {
            // Disposing the operation runs EndFileOperation. Its faults are logged instead of
            // being thrown.
            var op = new FileOperation(file, o => EndFileOperation(o, onEnd).HandleFaulted(LogAspect.Tasks_BackgroundOperation));
            string path = file.Path;

            if (TryGetUncPath(path, out string uncPath))
            {
                path = uncPath;
            }

            _ = Guard.IsNotNull(path);

            // A second operation on the same path is refused with FileInUseException, because the
            // dictionary holds one entry per path.
            if (!Operations.TryAdd(path, op))
            {
                throw new FileInUseException();
            }

            // The guard checks that the entry just added is visible and still pending, before it
            // is marked Processing.
            bool isInUse = IsFileInUse(path);
            _ = Guard.IsTrue(isInUse);
            op.Status = FileOperationStatus.Processing;
            this.Notifier.RaiseEvent(FileOperationBegin, new FileEventArgs(file));

            return op;
        }

        private async Task EndFileOperation(IFileOperation operation, Action<IO.IFile> onEnd = null)
        {
            bool isInUse = IsFileInUse(operation.File.Path);
            _ = Guard.IsTrue(isInUse);

            string path = operation.File.Path;

            if (TryGetUncPath(path, out string uncPath))
            {
                path = uncPath;
            }

            _ = Guard.IsNotNull(path);
            // Use TryRemove, as the media may have already been unloaded in another thread
            Operations.TryRemove(path, out var instance);

            instance.Status = FileOperationStatus.CompletedSuccessfully;

            // The 100 ms pause comes before the end callback and the event are raised.
            await Task.Delay(100);
            onEnd?.Invoke(instance.File);
            this.Notifier.RaiseEvent(FileOperationEnd, new FileEventArgs(instance.File)).HandleFaulted(LogAspect.Tasks_BackgroundOperation);
        }
        #endregion

        /// <summary>
        /// Downloads a file from the web to a local file.
        /// </summary>
        /// <param name="paths">A <see cref="UriChange"/> instance representing the source and destination.</param>
        /// <param name="timeout">The <see cref="TimeSpan"/> to wait for the HTTP response.</param>
        /// <param name="status">An object used to cancel or monitor the execution state.</param>
        protected static void DownloadFileInternal(UriChange paths, TimeSpan timeout, Threading.IExecutionStatus status)
        {
            var request = WebRequest.Create(paths.From);
            // The timeout is given to the request in milliseconds. The default of 1800 s becomes
            // 1,800,000 ms.
            request.Timeout = (int)timeout.TotalMilliseconds;

            using WebResponse response = request.GetResponse();

            long contentLength = response.ContentLength;
            long totalBytesRead = 0;
            // The download buffer is 256 KiB (262,144 bytes).
            int blockSize = 1024 * 256;
            byte[] buffer = new byte[blockSize];

            // Cancellation is checked once the response has arrived, before the local file is
            // created.
            status.ThrowIfCancellationRequested();

            try
            {
                using FileStream outFile = File.Create(paths.To.LocalPath);
                using Stream inFileStream = response.GetResponseStream();

                // If we have a real content length, monitor progress; without one (-1) the stream
                // is read to its end.
                while (contentLength < 0 || totalBytesRead < contentLength)
                {
                    status.ThrowIfCancellationRequested();

                    int bytesRead = inFileStream.Read(buffer, 0, blockSize);
                    if (bytesRead == 0)
                    {
                        break;
                    }

                    outFile.Write(buffer, 0, bytesRead);
                    totalBytesRead += bytesRead;
                    status.SetPercentComplete(totalBytesRead, contentLength);
                }
            }
            finally
            {
                // A file that received fewer bytes than the advertised length, or whose download
                // was cancelled, is deleted. Errors during that delete are ignored.
                if (totalBytesRead < contentLength || status.CancellationToken.IsCancellationRequested)
                {
                    try
                    {
                        File.Delete(paths.To.LocalPath);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Returns a value indicating if the given <paramref name="ex"/> is a file lock exception.
        /// </summary>
        /// <param name="ex"></param>
        /// <returns></returns>
        protected virtual bool IsFileLockedException(IOException ex) => false;

        /// <summary>
        /// Removes the leading or trailing path separator character from the specified path.
        /// </summary>
        /// <param name="path">The path to be trimmed.</param>
        /// <returns>The specified path without any leading or trailing path separator characters.</returns>
        protected static string TrimPath(string path)
        {
            // Paths of 2 characters or fewer are returned unchanged.
            if (path is not { Length: > 2 })
            {
                return path;
            }

            char first = path[0];
            char second = path[1];

            // A single leading separator is removed, but a double one is kept so UNC prefixes
            // survive. Trailing separators are always removed.
            if (IO.PathHelper.PathSeparators.Contains(first) && !IO.PathHelper.PathSeparators.Contains(second))
            {
                path = path[1..];
            }

            return path.TrimEnd(IO.PathHelper.PathSeparators);
        }

        /// <summary>
        /// Splits a path into an array of strings, removing any empty strings.
        /// </summary>
        /// <param name="path">The path to be split.</param>
        /// <returns>An array of strings representing the individual parts of the path.</returns>
        protected static string[] SplitPath(string path) => path?.Split(IO.PathHelper.PathSeparators, StringSplitOptions.RemoveEmptyEntries) ?? [];

        /// <summary>
        /// Matches only a trailing " (n)" with digits. A name like "Folder(4)" without the space is
        /// not treated as incremented.
        /// </summary>
        [GeneratedRegex(@".+ \((?<num>\d+)\)$")]
        private static partial Regex CreateIncrementableFolderNameRegex();

        /// <summary>
        /// The file variant requires an extension of letters or digits after the parentheses. A
        /// name without an extension never has its increment stripped.
        /// </summary>
        [GeneratedRegex(@".+ \((?<num>\d+)\)\.[a-zA-Z0-9]+$")]
        private static partial Regex CreateIncrementableFilenameRegex();

        /// <summary>
        /// Represents an enumeration of the states a file operation can be in: Pending, Processing, CompletedSuccessfully, or CompletedWithErrors.
        /// </summary>
        protected enum FileOperationStatus
        {
            /// <summary>
            /// Initialization stage.
            /// </summary>
            Pending,

            /// <summary>
            /// Synchronization stage, manipulating the file directly and/or indirectly.
            /// </summary>
            Processing,

            /// <summary>
            /// File operation was successful.
            /// </summary>
            CompletedSuccessfully,

            /// <summary>
            /// File operation encountered an error or cancellation.
            /// </summary>
            CompletedWithErrors
        }

        /// <summary>
        /// Represents a file operation that can be queued and tracked within the system.
        /// </summary>
        protected class FileOperation : DisposableObject, IFileOperation
        {
            /// <summary>
            /// Initializes a new instance of the <see cref="FileOperation"/> class with the specified file and optional end action.
            /// </summary>
            /// <param name="file">The <see cref="IO.IFile"/> instance to be managed by the file operation.</param>
            /// <param name="onEnd">An optional action to be performed when the file operation ends.</param>
            public FileOperation(IO.IFile file, Action<IFileOperation> onEnd = null)
            {
                Status = FileOperationStatus.Pending;
                File = file;
                OnEnd = onEnd;
            }

            /// <summary>
            /// A callback to run when the API operation is disposed.
            /// Passes itself as a parameter.
            /// </summary>
            private Action<IFileOperation> OnEnd { get; }

            /// <inheritdoc />
            public IO.IFile File { get; }

            /// <inheritdoc />
            public FileOperationStatus Status { get; set; }

            /// <inheritdoc />
            public Exception Error { get; set; }

            /// <summary>
            /// Gets a value indicating whether the file operation is completed, either successfully or with errors.
            /// </summary>
            public bool IsCompleted => Status is FileOperationStatus.CompletedSuccessfully or FileOperationStatus.CompletedWithErrors;

            /// <inheritdoc cref="ObjectBase.Dispose" />
            protected override void Dispose(bool disposing)
            {
                base.Dispose(disposing);

                if (disposing)
                {
                    // The end callback runs only on explicit disposal, never from a finalizer.
                    OnEnd?.Invoke(this);
                }
            }
        }
    }
}
