/*
 * Defines the application's file service, which wraps System.IO-style work. It inspects and
 * prepares path strings, checks what kind of file a path names, and copies, replaces or deletes
 * files, some of these with retries. It also downloads files, opens paths in the shell, and
 * brackets work on one file with a disposable operation handle. Most calls take plain path
 * strings, and the Paths property supplies the application and system folders used with them.
 */
using OblaRo.Collections;
using OblaRo.Models;
using OblaRo.Settings;
using OblaRo.Threading;
using OblaRo.Services;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace OblaRo.IO
{
    /// <summary>
    /// Provides the ability to perform file operations.
    /// </summary>
    /// <remarks>
    /// This interface extends the native .NET (System.IO) API to provide a common interface for all methods dealing with IO files.
    /// </remarks>
    public interface IFileManager : INotify
    {
        event EventHandler<FileEventArgs> FileOperationBegin;
        event EventHandler<FileEventArgs> FileOperationEnd;

        /// <summary>
        /// The two overloads pick a file filter from either a record that holds a file or an import
        /// format.
        /// </summary>
        IFileFilter GetFileFilter(IRecordWithFile record);
        IFileFilter GetFileFilter(Import.ImportFormat format);

        Task CopyFile(string sourcePath, string destinationPath, IExecutionStatus status = null);

        /// <summary>
        /// Batch form of CopyFile, taking an array of PathChange entries; both copy methods default
        /// the status to null.
        /// </summary>
        Task CopyFiles(IReadOnlyArray<PathChange> paths, IExecutionStatus status = null);

        IPaths Paths { get; }

        IAppSettings AppSettings { get; }

        /// <summary>
        /// The optional list rules out paths in addition to whatever the method itself treats as
        /// taken; null is the default.
        /// </summary>
        string GetFirstAvailableFilePath(string filePath, IReadOnlyArray<string> disallowedFilePaths = null);

        string GetFirstAvailableFolderPath(string folderPath, IReadOnlyArray<string> disallowedFolderPaths = null);

        string PreparePath(string path, PathPrepareFlags options = PathPrepareFlags.None);

        /// <summary>
        /// Returns the path cut to the requested number of parts, and reports through
        /// totalPartCount how many parts the whole path has.
        /// </summary>
        string GetPartialPath(string path, int parts, out int totalPartCount);

        /// <summary>
        /// The Try methods follow the usual pattern: the bool result says whether the out value was
        /// produced.
        /// </summary>
        bool TryGetParentPath(string path, out string parentPath);

        string GetCommonDirectory(IEnumerable<string> paths);

        bool TryGetUncPath(string path, out string uncPath);

        bool IsRelativePath(string parentFolderPath, string fileOrFolderPath);

        bool TryGetRelativePath(string parentFolderPath, string subFileOrFolderPath, out string relativePath);

        /// <summary>
        /// Returns a result object rather than a bare path; the defaults are
        /// PathConflictHandling.Unknown and no disallowed paths.
        /// </summary>
        Task<OutputFilePathConfirmationResult> ConfirmOutputFilePath(
          string folderPath,
          string filename,
          bool showApplyToAll,
          bool confirmBeforeOverwrite,
          PathConflictHandling pathConflictHandling = PathConflictHandling.Unknown,
          IReadOnlyArray<string> disallowedPaths = null);

        bool IsFolderValidOrCreateable(string path);

        bool IsUncPath(string path);
        bool IsFile(string path);
        bool IsFolder(string path);
        bool IsVolume(string path);
        bool IsMediaPath(string path, MediaType mediaType);
        bool IsMpeg4Path(string path);
        bool IsVideoPath(string path);
        bool IsAudioPath(string path);
        bool IsImagePath(string path);
        bool IsTextPath(string path);
        bool IsSubRipPath(string path);
        bool IsTextMapPath(string path);
        bool IsXmlPath(string path);
        bool IsPackagePath(string path);
        bool IsSvgPath(string path);
        bool IsTiffPath(string path);
        bool IsPdfPath(string path);
        bool IsMdbPath(string path);

        bool IsWorkspacePath(string path);
        bool IsSqlitePath(string path);
        bool IsMsJetPath(string path);

        void EnsureFolder(string folderPath);

        bool TrySetReadOnly(bool isReadOnly, string filePath);

        bool CanWriteToFolder(string folderPath);

        /// <summary>
        /// The retry methods default to a 1000 ms retry interval and a 10000 ms timeout.
        /// </summary>
        Task DeleteWithRetries(string filePath, int retryMilliseconds = 1000, int timeoutMilliseconds = 10000);

        Task ReplaceWithRetries(string sourcePath, string destinationPath, string destinationBackupPath = null, int retryMilliseconds = 1000, int timeoutMilliseconds = 10000);

        /// <summary>
        /// Synchronous, non-retrying counterpart of ReplaceWithRetries, with the same optional
        /// backup path.
        /// </summary>
        void Replace(string sourcePath, string destinationPath, string destinationBackupPath = null);

        /// <summary>
        /// timeoutSeconds defaults to 30 * 60, which is 1800 seconds or 30 minutes.
        /// </summary>
        Task DownloadFile(string url, string destination, int timeoutSeconds = 30 * 60, IExecutionStatus status = null);

        /// <summary>
        /// openParentFolderIfMissing, false by default, asks for the parent folder when the path is
        /// missing.
        /// </summary>
        bool OpenInShell(string path, bool openParentFolderIfMissing = false);
        
        bool OpenInDefaultApp(string path);

        bool IsFileInUse(string path);

        /// <summary>
        /// checkWriteAccess defaults to false.
        /// </summary>
        bool IsFileLocked(string path, bool checkWriteAccess = false);

        /// <summary>
        /// onEnd is optional and receives the file; the returned handle is disposable.
        /// </summary>
        IFileOperation BeginFileOperation(IFile file, Action<IFile> onEnd = null);
    }

    /// <summary>
    /// Handle for one file operation that exposes its file; being IDisposable, it can be scoped
    /// with a using statement.
    /// </summary>
    public interface IFileOperation : IDisposable
    {
        IFile File { get; }
    }
}
