using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.IO;
using OblaRo.IO.Import;
using OblaRo.Models;
using OblaRo.Settings;
using OblaRo.Threading;
using OblaRo.ViewModels;

namespace OblaRo.Services;

/// <summary>
/// Handles managing files for OblaRo.  Enables confirming file paths exists or is <see cref="IsFileInUse(string)">writeable</see> 
/// on a background thread.
/// </summary>
/// <remarks>
/// Threading issues related to <see cref="FileManager.UserDialogs"/> are handled automatically and
/// expected only to ever run on the main thread.
/// </remarks>
public interface IFileManager : INotify {
#region - Events -

	/// <summary>
	/// Raised around file operations. It is presumably paired with BeginFileOperation and disposal
	/// of the returned operation.
	/// </summary>
	event EventHandler<FileEventArgs> FileOperationBegin;
	event EventHandler<FileEventArgs> FileOperationEnd;

#endregion

#region - File Open/Save -

	/// <summary>
	/// Picks the open/save filter that suits the record's file type.
	/// </summary>
	IFileFilter GetFileFilter(IRecordWithFile record);
	/// <summary>
	/// Picks the filter that suits the given import format.
	/// </summary>
	IFileFilter GetFileFilter(ImportFormat format);
	
#endregion

#region - File Management -

	/// <param name="sourcePath">Cannot be null or empty, must be an existing file.</param>
	/// <param name="destinationPath">Cannot be null or empty.</param>
	/// <remarks>May do nothing if source and destination are the same path.</remarks>
	Task CopyFile(string sourcePath, string destinationPath, IExecutionStatus status = null);

	/// <param name="paths">Both source and destination must be an existing file.</param>
	/// <returns>A task indicating the result of the copy operation.</returns>
	/// <remarks>May do nothing if source and destination are the same path.</remarks>
	Task CopyFiles(IReadOnlyArray<PathChange> paths, IExecutionStatus status = null);

	/// <summary>
	/// Returns the first available path that includes the given filePath.
	/// 
	/// If no change is needed, this is an immediate, non-blocking call, otherwise a modal asynchronous call is made to
	/// respond to a user's decision.
	/// </summary>
	/// <param name="filePath">Must be a file path, not a folder path.</param>
	/// <param name="disallowedFilePaths">An optional list of file paths that are not permitted.</param>
	/// <remarks>File names identical but with different the case to an existing name are considered unique.</remarks>
	string GetFirstAvailableFilePath(string filePath, IReadOnlyArray<string> disallowedFilePaths = null);

	/// <summary>
	/// Returns the first available path that includes the given folderPath.
	/// 
	/// If no change is needed, this is an immediate, non-blocking call, otherwise a modal asynchronous call is made to
	/// respond to a user's decision.
	/// </summary>
	/// <param name="folderPath">Folder path to start with.</param>
	/// <param name="disallowedFolderPaths">An optional list of paths that are not permitted.</param>
	/// <remarks>Subfolder names identical but with different the case to an existing name are considered unique.</remarks>
	string GetFirstAvailableFolderPath(string folderPath, IReadOnlyArray<string> disallowedFolderPaths = null);

	/// <summary>
	/// The flags choose which preparation steps are applied to the path. None asks for no optional
	/// steps.
	/// </summary>
	string PreparePath(string path, PathPrepareFlags options = PathPrepareFlags.None);

	/// <returns>The path with at most the given number of parts.</returns>
	string GetPartialPath(string path, int parts, out int totalPartCount);

	/// <summary>
	/// Returns false when the path has no parent, such as a volume root.
	/// </summary>
	bool TryGetParentPath(string path, out string parentPath);

	/// <summary>
	/// Returns a path that all given paths are subpaths of.
	/// </summary>
	string GetCommonDirectory(IEnumerable<string> paths);

	/// <summary>
	/// Returns false when the path cannot be expressed as a UNC path.
	/// </summary>
	bool TryGetUncPath(string path, out string uncPath);

	/// <summary>
	/// Both paths must be delimited by '/'.
	/// </summary>
	bool IsRelativePath(string parentFolderPath, string fileOrFolderPath);

	/// <summary>
	/// Both paths must be delimited by '/'.
	/// </summary>
	bool TryGetRelativePath(string parentFolderPath, string subFileOrFolderPath, out string relativePath);

	/// <summary>
	/// This may ask the user how to resolve a conflict with an existing file. showApplyToAll lets
	/// one answer cover later files. Paths in disallowedPaths are treated as taken.
	/// </summary>
	Task<OutputFilePathConfirmationResult> ConfirmOutputFilePath(string folderPath, string filename, bool showApplyToAll,
		bool confirmBeforeOverwrite, PathConflictHandling pathConflictHandling = PathConflictHandling.Unknown,
		IReadOnlyArray<string> disallowedPaths = null);

	/// <summary>
	/// Returns true if creation of folders in given path will succeed, i.e., all volume names are valid and all paths
	/// can be created.
	/// </summary>
	bool IsFolderValidOrCreateable(string path);

	/// <summary>
	/// These tests are about the kind of path, not about whether it exists or is readable.
	/// </summary>
	bool IsUncPath(string path);
	bool IsFile(string path);
	bool IsFolder(string path);
	bool IsVolume(string path);

	/// <summary>
	/// Returns true if the given path is a file of a specific MediaType.
	/// </summary>
	bool IsMediaPath(string path, MediaType mediaType);

	/// <summary>
	/// Returns true if the given path is an MPEG-4 file.
	/// </summary>
	bool IsMpeg4Path(string path);

	/// <summary>
	/// Returns true if the given path is a video file.
	/// </summary>
	bool IsVideoPath(string path);

	/// <summary>
	/// Returns true if the given path is an audio file.
	/// </summary>
	bool IsAudioPath(string path);

	/// <summary>
	/// Returns true if the given path is an image file.
	/// </summary>
	bool IsImagePath(string path);

	/// <summary>
	/// Returns true if the given path is a text file.
	/// </summary>
	bool IsTextPath(string path);

	/// <summary>
	/// Returns true if the given path is an SubRip file.
	/// </summary>
	bool IsSubRipPath(string path);

	/// <summary>
	/// Returns true if the given path is a text map file.
	/// </summary>
	bool IsTextMapPath(string path);

	/// <summary>
	/// Returns true if the given path is an Xml file.
	/// </summary>
	bool IsXmlPath(string path);

	/// <summary>
	/// Returns true if the given path is a Zip file.
	/// </summary>
	bool IsPackagePath(string path);

	/// <summary>
	/// Returns true if the given path is a Svg;
	/// </summary>
	bool IsSvgPath(string path);

	/// <summary>
	/// Returns true if the given path is a Tiff file.
	/// </summary>
	bool IsTiffPath(string path);

	/// <summary>
	/// Returns true if the given path is a Pdf file.
	/// </summary>
	bool IsPdfPath(string path);

	/// <summary>
	/// Returns true if the given path is a Access Mdb file.
	/// </summary>
	bool IsMdbPath(string path);

	/// <summary>
	/// Returns true if a OblaRo Workspace file.
	/// </summary>
	bool IsWorkspacePath(string path);
	
	/// <summary>
	/// Returns true if the given path is a Sqlite file.
	/// </summary>
	bool IsSqlitePath(string path);
	
	/// <summary>
	/// Returns true if the given path is an MS JET file.
	/// </summary>
	bool IsMsJetPath(string path);

#endregion

	/// <summary>
	/// Creates the folder and any missing parents when absent.
	/// </summary>
	void EnsureFolder(string folderPath);
	/// <summary>
	/// Returns false instead of throwing when the attribute cannot be changed.
	/// </summary>
	bool TrySetReadOnly(bool isReadOnly, string filePath);

	/// <summary>
	/// Returns true if the given folderPath can be written to.
	/// </summary>
	/// <remarks>This method always return true for folders on Windows unless an exception is thrown.</remarks>
	bool CanWriteToFolder(string folderPath);

	/// <summary>
	/// Retries every retryMilliseconds until timeoutMilliseconds have passed. With the defaults
	/// that is about ten attempts. Meant for files briefly held by another process.
	/// </summary>
	Task DeleteWithRetries(string filePath, int retryMilliseconds = 1000, int timeoutMilliseconds = 10000);
	
	/// <summary>
	/// Retries on the same schedule as DeleteWithRetries. When a backup path is given, the old
	/// destination is kept there.
	/// </summary>
	Task ReplaceWithRetries(string sourcePath, string destinationPath, string destinationBackupPath = null,
		int retryMilliseconds = 1000, int timeoutMilliseconds = 10000);
	
	/// <summary>
	/// Single attempt with no retries.
	/// </summary>
	void Replace(string sourcePath, string destinationPath, string destinationBackupPath = null);
	/// <summary>
	/// The default timeout is 30 minutes, expressed in seconds.
	/// </summary>
	Task DownloadFile(string url, string destination, int timeoutSeconds = 30 * 60, IExecutionStatus status = null);
	/// <summary>
	/// With openParentFolderIfMissing set, the containing folder is opened when the path itself is
	/// missing.
	/// </summary>
	bool OpenInShell(string path, bool openParentFolderIfMissing = false);
	bool OpenInDefaultApp(string path);

	/// <summary>
	/// Returns true if the given <paramref name="path"/> is open by any system process.  DO NOT ASK IF
	/// A MEDIA, TEXT OR WORKSPACE FILE IS OPEN, USE IT INSTEAD.
	/// </summary>
	bool IsFileInUse(string path);

	/// <summary>
	/// Returns true if the given <paramref name="path"/> cannot be written to by any system process.  This returns
	/// true if the file is read-only or permissions are missing that includes Write, or if another system process holds
	/// a lock that allows no writing.
	/// </summary>
	bool IsFileLocked(string path, bool checkWriteAccess = false);

	/// <param name="file">Cannot be null or contain invalid path characters.</param>
	IFileOperation BeginFileOperation(IFile file, Action<IFile> onEnd = null);

#region - Properties -

	IPaths Paths { get; }

	IAppSettings AppSettings { get; }

#endregion
}
