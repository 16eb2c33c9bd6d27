using Humanizer;
using Microsoft.Win32;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.IO.Import;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Threading;
using OblaRo.ViewModels;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using XmlReader = System.Xml.XmlReader;

namespace OblaRo.IO
{
	public partial class FileManager
	{
		private static readonly Regex IncrementableFolderName = CreateIncrementableFolderNameRegex();
		private static readonly Regex IncrementableFilename = CreateIncrementableFilenameRegex();

		protected enum FileOperationStatus
		{
			Pending,
			Processing,
			CompletedSuccessfully,
			CompletedWithErrors
		}
	}

	public abstract partial class FileManager : ServiceBase, IFileManager
	{
		private readonly Lazy<INavigationService> _navigationService;
		private readonly Lazy<IMediaContext> _mediaContext;

		public abstract bool OpenInShell(string path, bool openParentFolderIfMissing = false);

		public abstract bool OpenInDefaultApp(string path);

		public event EventHandler<FileEventArgs>? FileOperationBegin;
		public event EventHandler<FileEventArgs>? FileOperationEnd;

		protected FileManager(IWorkList workList, Lazy<INavigationService> navigationService, Lazy<IMediaContext> mediaContext, Lazy<IOblaRoContext> oblaRoContext)
			: base(oblaRoContext)
		{
			_mediaContext = mediaContext;
			_navigationService = navigationService;
			CopyFileOp = new WorkOperation("Copy file", workList);
			DownloadOp = new WorkOperation("Download file", workList);
		}

		public bool TrySetReadOnly(bool isReadOnly, string filePath)
		{
			if (!IsFile(filePath))
			{
				return false;
			}

			try
			{
				var fileInfo = new FileInfo(filePath);
				fileInfo.IsReadOnly = isReadOnly;
				return true;
			}
			catch
			{
				return false;
			}
		}

		public bool CanWriteToFolder(string folderPath)
		{
			if (!IsFolder(folderPath))
			{
				return false;
			}

			// A random six-character name plus a free-path lookup keeps the probe from clashing
			// with an existing file; the probe file is removed in finally whether or not the write
			// succeeded.
			var filename = Guid.NewGuid().ToString("N").Substring(0, 6);
			var tempFilepath = System.IO.Path.Combine(folderPath, "_oc_dbase_" + filename + ".tmp");
			var tempUnique = GetFirstAvailableFilePath(tempFilepath);

			try
			{
				using (File.Create(tempUnique))
				{
				}

				return true;
			}
			catch (Exception e)
			{
				Log.Info($"Error while writing to case folder: {e.Message} ({e.GetType().Name})", LogAspect.IO_Filesystem);
				return false;
			}
			finally
			{
				if (File.Exists(tempUnique))
				{
					try
					{
						File.Delete(tempUnique);
					}
					catch
					{
						// We tried to clean up after ourselves. Moving along...
					}
				}
			}
		}

		public virtual async Task ReplaceWithRetries(string sourcePath, string destinationPath, string? destinationBackupPath = null, int retryMilliseconds = 1000, int timeoutMilliseconds = 10000)
		{
			if (!IsFile(sourcePath))
			{
				return;
			}

			sourcePath = PreparePath(sourcePath);
			destinationPath = PreparePath(destinationPath);

			if (destinationBackupPath is not null)
			{
				destinationBackupPath = PreparePath(destinationBackupPath);
			}

			var action = async () =>
			{
				// Both files are unloaded from the media context before each attempt, otherwise
				// the application's own open handles could make every retry fail.
				await MediaContext.UnloadMedia(sourcePath);
				await MediaContext.UnloadMedia(destinationPath);

				// If we're on the same volume, atomic operation will keep track of the file no matter what
				if (Paths.Comparer.IsSameVolume(sourcePath, destinationPath))
				{
					try
					{
						// File.Replace only works within one volume; on any failure the code falls
						// through to the delete-and-move path below instead of rethrowing.
						File.Replace(sourcePath, destinationPath, destinationBackupPath);
						return;
					}
					catch (Exception)
					{ 
					}
				}

				var hasBackup = destinationBackupPath is not null;

				if (File.Exists(destinationPath))
				{
					if (hasBackup)
					{
						if (File.Exists(destinationBackupPath!))
						{
							File.Delete(destinationBackupPath!);
						}

						// Any older backup is deleted first because File.Move will not overwrite
						// an existing target.
						File.Move(destinationPath, destinationBackupPath!);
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
				await TaskHelper.InvokeWithRetries(action, (ex) =>
				{
					if (Guard.IsDebuggerAttached)
					{
						int sourceDirectory = 0;
						int sourceFile = IsFileLocked(sourcePath, true) ? 1 : 0;
						int destinationDirectory = 0;
						int destinationFile = IsFileLocked(destinationPath, true) ? 1 : 0;
						// In debug sessions the four digits record the lock state as source
						// folder, source file, destination folder, destination file; the two
						// folder digits are always 0.
						var v = $"{sourceDirectory}{sourceFile}{destinationDirectory}{destinationFile}";
						Log.DebugOut($"{v}: {ex}");
					}
				}, retryMilliseconds, timeoutMilliseconds);
			}
			catch (IOException ex) when (ex.HResult == -2147024864)
			{
				// HResult == -2147024864 -> Another process is using the resource
				throw new IOException("The file can't be deleted because it is open in another program.", ex);
			}
		}

		public void Replace(string sourcePath, string destinationPath, string? destinationBackupPath = null)
		{
			if (!IsFile(sourcePath))
			{
				return;
			}

			sourcePath = PreparePath(sourcePath);
			destinationPath = PreparePath(destinationPath);

			if (destinationBackupPath is not null)
			{
				destinationBackupPath = PreparePath(destinationBackupPath);
			}
			
			// If we're on the same volume, atomic operation will keep track of the file no matter what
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

			var hasBackup = destinationBackupPath is not null;

			if (File.Exists(destinationPath))
			{
				if (hasBackup)
				{
					if (File.Exists(destinationBackupPath!))
					{
						File.Delete(destinationBackupPath!);
					}

					File.Move(destinationPath, destinationBackupPath!);
				}
				else
				{
					File.Delete(destinationPath);
				}
			}

			File.Move(sourcePath, destinationPath);
		}

		public virtual async Task DeleteWithRetries(string filePath, int retryMilliseconds = 1000, int timeoutMilliseconds = 10000)
		{
			if (!IsFile(filePath))
			{
				return;
			}

			filePath = PreparePath(filePath);

			Func<Task> action = async () =>
			{
				await MediaContext.UnloadMedia(filePath);
				File.Delete(filePath);
			};

			try
			{
				await TaskHelper.InvokeWithRetries(action, null, retryMilliseconds, timeoutMilliseconds);
			}
			catch (IOException ex) when (ex.HResult == -2147024864)
			{
				// HResult == -2147024864 -> Another process is using the resource
				throw new IOException("The file can't be deleted because it is open in another program.", ex);
			}
		}

		public virtual string PreparePath(string path, PathPrepareFlags options = PathPrepareFlags.None)
		{
			// This is the default implementation. It should be overridden by platform-specific subclasses.
			return path;
		}

		public virtual bool TryGetParentPath(string path, out string parentPath)
		{
			if (string.IsNullOrWhiteSpace(path))
			{
				parentPath = null;
				return false;
			}

			var parts = SplitPath(path);

			// A single-segment path such as a bare volume has no parent.
			if (parts.Length < 2)
			{
				parentPath = null;
				return false;
			}

			parentPath = GetPartialPath(path, parts.Length - 1, out _);
			// When taking one segment off leaves the same path, the call fails, which stops
			// IsFolderValidOrCreateable from recursing forever.
			return !OblaRoContext.Paths.Comparer.Equals(path, parentPath);
		}

		public virtual string GetPartialPath(string path, int parts, out int totalPartCount)
		{
			if (string.IsNullOrWhiteSpace(path))
			{
				totalPartCount = 0;
				return string.Empty;
			}

			var all = SplitPath(path);
			totalPartCount = all.Length;

			if (parts == 0)
			{
				return string.Empty;
			}

			// A negative count takes that many segments from the end; for example -2 on "C:\A\B\C"
			// gives "B\C". No leading "\\" is restored in that case.
			if (parts < 0)
			{
				var fromEnd = -parts;
				var from = all.Length - fromEnd;
				return string.Join(PathHelper.PathSeparator, all, from, fromEnd);
			}

			if (IsUncPath(path))
			{
				// SplitPath removes the empty entries from a leading "\\", so the UNC prefix is
				// added back to the first segment.
				all[0] = $"{PathHelper.PathSeparator}{PathHelper.PathSeparator}" + all[0];
			}

			return string.Join(PathHelper.PathSeparator, all, 0, parts);
		}

		public virtual string? GetCommonDirectory(IEnumerable<string> paths)
		{
			var len = paths?.Count() ?? 0;

			if (len == 0)
			{
				return null;
			}

			var unc = new List<string>();

			foreach (var p in paths!)
			{
				if (TryGetUncPath(p, out var actualPath))
				{
					unc.Add(actualPath);
				}
			}

			// Paths are compared either all in UNC form or none of them, so the result never mixes
			// a mapped drive prefix with a UNC prefix.
			if (unc.Count != len && unc.Count != 0)
			{
				// If we calculated one or more UNC paths and some weren't able to be calculated, we abort
				// because that's going to cause mixing of mapped drives and UNC paths in the resulting prefix
				return null;
			}

			if (unc.Count > 0)
			{
				paths = unc;
			}

			paths = paths!.Distinct(OblaRoContext.Paths.Comparer).ToArray();

			// This tries prefixes from longest to shortest, taken from the first path, and keeps
			// the first one every path starts with at a folder boundary, compared with the path
			// comparer. A single path gives its folder.
			var longest = Enumerable.Range(0, paths!.Min(s => s.Length) + (paths.Count() > 1 ? 1 : 0)).Reverse().Select(len => new 
			{
				len,
				possibleMatch = paths.First().Substring(0, len)
			});

			var match = longest.Where(a =>
				a.len == 0 || paths.All(f => OblaRoContext.Paths.Comparer.Equals(f.Substring(0, a.len), a.possibleMatch) &&
					(f.Length == a.len || PathHelper.PathSeparators.Contains(f[a.len])))
			);

			var commonPrefix = match.Select(a => a.possibleMatch).First();
			return commonPrefix + Path.DirectorySeparatorChar;
		}

		public virtual bool TryGetUncPath(string path, out string uncPath)
		{
			// Only implemented by Windows file managers

			uncPath = string.Empty;
			return false;
		}

		public virtual bool IsRelativePath(string parentFolderPath, string fileOrFolderPath)
		{
			return TryGetRelativePath(parentFolderPath, fileOrFolderPath, out _);
		}

		public virtual bool TryGetRelativePath(string parentFolderPath, string subFileOrFolderPath, out string relativePath)
		{
			relativePath = string.Empty;

			if (string.IsNullOrEmpty(parentFolderPath) || string.IsNullOrEmpty(subFileOrFolderPath))
			{
				return false;
			}

			// Normalize UNC paths

			bool parentUnc, fileUnc;
			parentUnc = TryGetUncPath(parentFolderPath, out var uncParentFolderPath);
			fileUnc = TryGetUncPath(subFileOrFolderPath, out var uncFileOrFolderPath);

			// When only one of the two paths can be turned into UNC form, their prefixes cannot be
			// compared, so no relative path is reported.
			if (parentUnc != fileUnc)
			{
				return false;
			}
			else if (parentUnc && fileUnc)
			{
				parentFolderPath = uncParentFolderPath;
				subFileOrFolderPath = uncFileOrFolderPath;
			}

			if (OblaRoContext.Paths.Comparer.PathBeginsWith(subFileOrFolderPath, parentFolderPath))
			{
				relativePath = TrimPath(subFileOrFolderPath[parentFolderPath.Length..]);
				return true;
			}
			else if (OblaRoContext.Paths.Comparer.PathBeginsWith(parentFolderPath, subFileOrFolderPath))
			{
				// The file is in a parent folder...
				return false;
			}

			// We'll find the largest match of the longer path into the shorter path. That prefix
			// has to point to a file and the suffix of the shorter path must be a match for the
			// last part of the longer path. Naively, we'll just find the common prefix turn the
			// longer path into a relative path by calling Substring. But, if we find that the
			// common prefix points to a file, we'll rewind 1 so that the file part is included
			// and can be schema matched.

			var shortPath = subFileOrFolderPath;

			if (IsFolder(shortPath))
			{
				var file = Directory.EnumerateFiles(shortPath).FirstOrDefault();
				
				if (file is null)
				{
					return false;
				}

				shortPath = file;
			}

			if (!IsFile(shortPath))
			{
				return false;
			}

			var parentParts = Enumerable.Reverse(SplitPath(parentFolderPath)).ToArray();
			var fileParts = Enumerable.Reverse(SplitPath(shortPath)).ToArray();

			var common = new List<string>();
			var p = 0;

			// The parent and file paths are walked backwards from their last part; the file's
			// trailing parts are collected until the walk reaches a part the parent shares, and
			// after that any mismatch ends the walk.
			for (var i = 0; i < parentParts.Length && i < fileParts.Length; i++)
			{
				var b = fileParts[i];

				if (!OblaRoContext.Paths.Comparer.Equals(b, parentParts[p]))
				{
					// File is not found relative to folder without increasing p
					if (p > 0)
					{
						break;
					}

					common.Insert(0, b);
				}
				else
				{
					p++;
				}
			}

			// Case: C:\A\F (F is File) and P: C:\A

			var sep = PathHelper.PathSeparators.First().ToString();
			var filePath = Path.Combine(parentFolderPath, string.Join(sep, common));

			// Making sure we have a file is actually not necessary because it won't be schema
			// matched even if we do a relative path without the final match element, however,
			// we can make the algorithm more efficient by diverting immediately with a no.
			if (!IsFile(filePath) || !OblaRoContext.Paths.Comparer.IsSameFile(filePath, shortPath))
			{
				return false;
			}

			// Case: C:\A\F (F is File) and P: C:\A

			var subParts = Enumerable.Reverse(SplitPath(subFileOrFolderPath)).ToArray();
			var firstParent = parentParts.First();
			var subRelative = new List<string>();

			// The relative path is every trailing part of the sub path after the last occurrence
			// of the parent's final folder name.
			foreach (var subPart in subParts)
			{
				if (OblaRoContext.Paths.Comparer.Equals(subPart, firstParent))
				{
					break;
				}

				subRelative.Insert(0, subPart);
			}

			relativePath = string.Join(PathHelper.PathSeparator, subRelative);
			return true;
		}

		public virtual bool IsUncPath(string path)
		{
			if (path is null || path.Length < 3)
			{
				return false;
			}
						
			return path[0].EqualsAny(PathHelper.PathSeparators) &&
				path[1].EqualsAny(PathHelper.PathSeparators) &&
				!path[2].EqualsAny(PathHelper.PathSeparators);
		}

		public virtual bool IsVolume(string path)
		{
			if (IsFolder(path))
			{
				var trimmed = TrimPath(path);

				// After trimming, a path with no separator left is a single segment, such as a
				// drive root, and is taken to be a volume.
				if (trimmed.IndexOfAny(PathHelper.PathSeparators) == -1)
				{
					return true;
				}
			}

			return false;
		}


		public virtual bool IsFolder(string path)
		{
			if (!string.IsNullOrWhiteSpace(path))
			{
				path = PreparePath(path);

				if (Directory.Exists(path))
				{
					var attr = File.GetAttributes(path);

					if ((attr & FileAttributes.Directory) == FileAttributes.Directory)
					{
						return true;
					}
				}
			}

			return false;
		}

		public bool IsFolderValidOrCreateable(string path)
		{
			if (string.IsNullOrWhiteSpace(path))
			{
				return false;
			}

			if (IsFolder(path) || IsVolume(path))
			{
				return true;
			}

			if (IsFile(path))
			{
				return false;
			}

			if (!TryGetParentPath(path, out var parent))
			{
				return false;
			}

			// This walks up the ancestors until one is an existing folder or volume (true), or an
			// ancestor is a file or there is no parent left (false).
			return IsFolderValidOrCreateable(parent);
		}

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

		public bool IsMediaPath(string path, MediaType mediaType)
		{
			return mediaType switch
			{
				MediaType.Audiovisual or MediaType.AudiovisualSegment => IsVideoPath(path) || IsAudioPath(path),
				MediaType.Document or MediaType.Page => IsImagePath(path) || IsPdfPath(path),
				MediaType.Treatment => IsXmlPath(path),
				_ => false,
			};
		}

		public bool IsSqlitePath(string path)
		{
			return PathHelper.HasExtension(path, ".sqlite", ".db");
		}

		public bool IsVideoPath(string path)
		{
			return PathHelper.HasExtension(path, OblaRoContext.AppSettings.MediaRegistration.VideoFileExtensions);
		}

		public bool IsAudioPath(string path)
		{
			return PathHelper.HasExtension(path, OblaRoContext.AppSettings.MediaRegistration.AudioFileExtensions);
		}

		public bool IsImagePath(string path)
		{
			return PathHelper.HasExtension(path, OblaRoContext.AppSettings.MediaRegistration.ImageFileExtensions);
		}

		public bool IsMpeg4Path(string path)
		{
			return PathHelper.HasExtension(path, ".mp4", ".mpeg4");
		}

		public bool IsSubRipPath(string path)
		{
			return PathHelper.HasExtension(path, ".srt");
		}

		public bool IsTextPath(string path)
		{
			return PathHelper.HasExtension(path, ".txt", ".text");
		}

		public bool IsTextMapPath(string path)
		{
			return PathHelper.HasExtension(path, ".csv");
		}

		public bool IsXmlPath(string path)
		{
			return PathHelper.HasExtension(path, ".xml");
		}

		public bool IsPackagePath(string path)
		{
			return PathHelper.HasExtension(path, ".ocp");
		}

		public bool IsSvgPath(string path)
		{
			return PathHelper.HasExtension(path, ".svg");
		}

		public bool IsTiffPath(string path)
		{
			return PathHelper.HasExtension(path, ".tif", ".tiff");
		}

		public bool IsPdfPath(string path)
		{
			return PathHelper.HasExtension(path, ".pdf");
		}

		public bool IsMdbPath(string path)
		{
			return PathHelper.HasExtension(path, ".mdb");
		}

		public bool IsMsJetPath(string path)
		{
			return PathHelper.HasExtension(path, ".mdb", ".cms");
		}

		public bool IsWorkspacePath(string path)
		{
			return PathHelper.HasExtension(path, ".ocws");
		}
		public IFileFilter GetFileFilter(IRecordWithFile record)
		{
			if (record is null) throw new ArgumentNullException(nameof(record));

			var ext = Path.GetExtension(record.Filename).ToLower().TrimStart('.');
			var avMediaExts = AppSettings.MediaRegistration.AudiovisualFileExtensions.ToArray();
			
			// The record's own extension is added to the audiovisual list so its current file
			// still shows in the picker even when it is not a registered type.
			if (!avMediaExts.Contains(ext, StringComparer.OrdinalIgnoreCase))
			{
				avMediaExts = avMediaExts.Prepend(ext).ToArray();
			}

			if (record is DepositionSegment)
			{
				return new FileFilter("Audiovisual files", avMediaExts);
			}
			else
			{
				return FileFilter.AllFiles;
			}
		}

		public IFileFilter GetFileFilter(ImportFormat format)
		{
			switch (format)
			{
			case ImportFormat.MediaNames:
			case ImportFormat.MediaNamesAsText:
			case ImportFormat.MediaBatesNumbers:
			case ImportFormat.MediaBatesNumbersAsText:
			case ImportFormat.DesignationScriptsAsText:
			case ImportFormat.MediaScriptsAsText:
			case ImportFormat.NotebooksAsText:
				{
					return new FileFilterList()
					{
						new FileFilter("Text files", ".txt"),
						new FileFilter()
					};
				}
			case ImportFormat.DesignationScriptsTextMap:
				{
					return new FileFilterList()
					{
						new FileFilter("TextMap annotation files", ".csv"),
						new FileFilter()
					};
				}
			case ImportFormat.DesignationScriptsAsXml:
				{
					return new FileFilterList()
					{
						new FileFilter("Designation list XML files", ".xml"),
						new FileFilter()
					};
				}
			case ImportFormat.MediaScriptsAsXml:
				{
					return new FileFilterList()
					{
						new FileFilter("Media script XML files", ".xml"),
						new FileFilter()
					};
				}
			case ImportFormat.TimelineScripts:
			case ImportFormat.TimelineScriptsAsXml:
				{
					return new FileFilterList()
					{
						new FileFilter("Timeline XML files", ".xml"),
						new FileFilter()
					};
				}
			case ImportFormat.NotebooksAsXml:
				{
					return new FileFilterList()
					{
						new FileFilter("Notebook XML files", ".xml"),
						new FileFilter()
					};
				}
			case ImportFormat.TranscriptsAsSanction:
				{
					return new FileFilterList()
					{
						new FileFilter("MDB transcripts", ".mdb"),
						new FileFilter()
					};
				}
			case ImportFormat.TranscriptsAsText:
				{
					return new FileFilterList()
					{
						new FileFilter("ASCII transcripts", ".txt"),
						new FileFilter()
					};
				}
			case ImportFormat.TranscriptsAsXml:
				{
					return new FileFilterList()
					{
						new FileFilter("Transcript XML files", ".xml"),
						new FileFilter()
					};
				}
			case ImportFormat.TranscriptsAsSubRip:
				{
					return new FileFilterList()
					{
						new FileFilter("SubRip closed caption files", ".srt"),
						new FileFilter()
					};
				}
			case ImportFormat.TranscriptsAsWord:
				{
					return new FileFilterList()
					{
						new FileFilter("MS Word documents", ".docx"),
						new FileFilter()
					};
				}
			case ImportFormat.DesignationScripts:
				{
					return new FileFilterList()
					{
						new FileFilter("All designation files", ".xml", ".csv", ".txt"),
						new FileFilter("Designation list XML files", ".xml"),
						new FileFilter("TextMap annotation files", ".csv"),
						new FileFilter("Text files", ".txt"),
						new FileFilter()
					};
				}
			case ImportFormat.MediaScripts:
				{
					return new FileFilterList()
					{
						new FileFilter("All media script files", ".xml", ".txt"),
						new FileFilter("Media script XML files", ".xml"),
						new FileFilter("Text files", ".txt"),
						new FileFilter()
					};
				}
			case ImportFormat.Notebooks:
				{
					return new FileFilterList()
					{
						new FileFilter("All motebook files", ".ocp", ".txt", ".xml"),
						new FileFilter("Notebook package files", ".ocp"),
						new FileFilter("Notebook XML files", ".xml"),
						new FileFilter("Text files", ".txt"),
						new FileFilter()
					};
				}
			case ImportFormat.Transcripts:
				{
					return new FileFilterList()
					{
						new FileFilter("All transcript files", ".xml", ".txt", ".mdb", ".cms", ".docx", ".srt"),
						new FileFilter("Transcript XML files", ".xml"),
						new FileFilter("ASCII transcripts", ".txt"),
						new FileFilter("MDB transcripts", ".mdb"),
						new FileFilter("CMS transcripts", ".cms"),
						new FileFilter("MS Word documents", ".docx"),
						new FileFilter("SubRip closed caption files", ".srt"),
						new FileFilter()
					};
				}
			default:
				return new FileFilter();
			}
		}

		public async Task<OutputFilePathConfirmationResult> ConfirmOutputFilePath(string folderPath, string filename, bool showApplyToAll, bool confirmBeforeOverwrite, PathConflictHandling pathConflictHandling = PathConflictHandling.Unknown, IReadOnlyArray<string>? disallowedPaths = null)
		{
			disallowedPaths ??= ReadOnlyArray<string>.Empty;
			filename = PathHelper.SanitizeFilename(filename);
			var filePath = Path.Combine(folderPath, filename);
			var goodPath = GetFirstAvailableFilePath(filePath, disallowedPaths);

			// An unchanged path means nothing exists there and it is not disallowed, so the caller
			// gets the original path and no dialog is shown.
			if (Paths.Comparer.Equals(filePath, goodPath))
			{
				// The path to the destination file was determined to be good (not existing, not disallowed). We can be done here
				// and send back the original path.
				return new(filePath, pathConflictHandling);
			}

			// The path differs from the first free one but no file exists there, so it is either
			// disallowed or taken by a folder; the free path is returned without asking.
			if (!IsFile(filePath))
			{
				// The file does not exist. It must then be disallowed and we'll send back the first available path.
				return new(goodPath, pathConflictHandling);
			}

			//
			// Resolving a destination path that's conflicting
			//

			var resultConflictHandling = pathConflictHandling;

			// With no prior choice and confirmation turned off, an existing file is overwritten
			// silently.
			if (pathConflictHandling is PathConflictHandling.Unknown && !confirmBeforeOverwrite)
			{
				pathConflictHandling = PathConflictHandling.OverwriteExisting;
			}

			if (pathConflictHandling == PathConflictHandling.Unknown)
			{
				var msg = NavigationService.CreateMessageDialog();
				// Answering Yes overwrites, Cancel throws OperationCanceledException, and any
				// other answer keeps both files by taking the incremented path.
				var message = $"A file already exists at the following location:{Str.Nl2}" +
					$"{filePath}{Str.Nl2}" +
					$"Do you want to overwrite the existing file?";

				msg.Icon = MessageBoxIcon.Warning;
				msg.ButtonOrder = MessageBoxButtonOrder.YesNoCancel;
				msg.ApplyToAll = false;
				msg.IsApplyToAllVisible = showApplyToAll;
				msg.Configure(message, "Confirm Overwrite", "Overwrite", "Keep Both", "Cancel");

				var result = await msg.ShowDialog();

				if (result is DialogResult.Cancel)
				{
					throw new OperationCanceledException();
				}
				else if (result is DialogResult.Yes)
				{
					pathConflictHandling = PathConflictHandling.OverwriteExisting;
				}
				else
				{
					pathConflictHandling = PathConflictHandling.IncrementPath;
				}

				// The choice is passed back only when Apply to All is ticked, so later calls with
				// the returned handling skip the dialog; otherwise Unknown is returned and the
				// next conflict asks again.
				if (msg.ApplyToAll)
				{
					resultConflictHandling = pathConflictHandling;
				}
			}

			if (pathConflictHandling == PathConflictHandling.IncrementPath)
			{
				return new(goodPath, resultConflictHandling);
			}

			// Even though we're overwriting the existing file, we're going to delete it first because Adobe Premiere
			// will prompt us a second time for save operations unless the file is gone, otherwise it thinks it's globally
			// in use even if the project is closed (e.g., even if the user answered / changed the path name during the export).
			if (IsFile(filePath))
			{
				// Deletion failures are ignored; any problem shows up when the caller actually
				// writes the file.
				try
				{
					File.Delete(filePath);
				}
				catch (UnauthorizedAccessException)
				{
					// It doesn't really matter if the file couldn't be deleted by our Windows permissions
					// because we'll know for sure as soon as we try to write the file.
				}
				catch (IOException)
				{
					// There might be issues due to file locks.
				}
			}

			return new(filePath, resultConflictHandling);
		}

		/// <summary>
		/// Determines the first available output path of the specified file path by trying to increment a filename suffix.
		/// For example, if <paramref name="filePath"/> is "Video.mp4" but that file already exists, this method will try
		/// "Video (2).mp4". If that file also exists, it will try "Video (3).mp4", then "Video (4).mp4", and so on. The algorithm
		/// will continue to increment until the path is determined to be unused.
		/// </summary>
		/// <param name="filePath">The full desired destination path of a file that doesn't exist or isn't disallowed.</param>
		/// <param name="disallowedFilePaths">A collection of additional file paths that should not be considered as unused due to use cases outside of this method, such as contextually relevant subfiles that will be created alongside the desired path</param>
		/// <returns>The specified <paramref name="filePath"/> if the file doesn't exist or isn't disallowed, otherwise the first available incremented path of the destination file or folder</returns>
		public string GetFirstAvailableFilePath(string filePath, IReadOnlyArray<string>? disallowedFilePaths = null)
		{
			disallowedFilePaths ??= ReadOnlyArray<string>.Empty;

			var folderPath = Path.GetDirectoryName(filePath);
			// The name is sanitized before the first check, so the path that comes back can differ
			// from the one passed in even when nothing is in the way.
			var filename = PathHelper.SanitizeFilename(Path.GetFileName(filePath));
			filePath = Path.Combine(folderPath!, filename);
			var initialFilename = Path.GetFileNameWithoutExtension(filename);
			var initialExtension = Path.GetExtension(filename);

			bool isUsed(string path)
			{
				// A name is taken when a file or a folder already has it, so a new file never gets
				// the same name as an existing folder, and also when the caller listed it as
				// disallowed.
				return IsFile(path) ||
					IsFolder(path) ||
					disallowedFilePaths.Any(d => Paths.Comparer.Equals(path, d));
			}

			if (!isUsed(filePath))
			{
				return filePath;
			}

			var match = IncrementableFilename.Match(filename);

			if (match.Success)
			{
				// The match ends with " (num).ext", so cutting at the number's index minus 2 drops
				// the " (" as well; for example "Video (3).mp4" becomes "Video", and the search
				// restarts at "Video (2).mp4" rather than producing "Video (3) (2).mp4".
				initialFilename = filename.Substring(0, match.Groups["num"].Index - 2);
			}

			// Numbering starts at 2 because the unnumbered name counts as the first copy; the loop
			// has no upper bound and ends only when a free name is found.
			int n = 2;

			do
			{
				filePath = Path.Combine(folderPath!, $"{initialFilename} ({n}){initialExtension}");
				++n;
			}
			while (isUsed(filePath));

			return filePath;
		}

		/// <summary>
		/// Determines the first available output path of the specified folder path by trying to
		/// increment a folder name suffix. For example, if <paramref name="folderPath"/> is
		/// "Depositions" but that folder already exists, this method will try "Depositions (2)".
		/// If that folder also exists, it will try "Depositions (3)", then "Depositions (4)", and
		/// so on. The algorithm will continue to increment until the path is determined to be
		/// unused.
		/// </summary>
		/// <param name="folderPath">The full desired destination path of a folder that doesn't exist or isn't disallowed.</param>
		/// <param name="disallowedFolderPaths">A collection of additional folder paths that should not be considered as unused due to use cases outside of this method, such as contextually relevant subfiles that will be created alongside the desired path</param>
		/// <returns>The specified <paramref name="folderPath"/> if the folder doesn't exist or isn't disallowed, otherwise the first available incremented path of the destination folder</returns>
		public string GetFirstAvailableFolderPath(string folderPath, IReadOnlyArray<string>? disallowedFolderPaths = null)
		{
			disallowedFolderPaths ??= ReadOnlyArray<string>.Empty;

			var filename = PathHelper.SanitizeFilename(Path.GetFileName(folderPath));
			var parentFolderPath = Path.GetDirectoryName(folderPath);

			folderPath = Path.Combine(parentFolderPath!, filename);

			bool isUsed(string path)
			{
				return IsFile(path) ||
					IsFolder(path) ||
					disallowedFolderPaths.Any(d => Paths.Comparer.Equals(path, d));
			}

			if (!isUsed(folderPath))
			{
				return folderPath;
			}

			var match = IncrementableFolderName.Match(filename);

			if (match.Success)
			{
				// Same cut for folders: "Depositions (5)" becomes "Depositions" and the search
				// starts again at "Depositions (2)".
				filename = filename.Substring(0, match.Groups["num"].Index - 2);
			}

			int n = 2;

			do
			{
				folderPath = Path.Combine(parentFolderPath!, $"{filename} ({n})");
				++n;
			}
			while (isUsed(folderPath));

			return folderPath;
		}

		/// <summary>
		/// Makes sure the folder at the specified path exists, creating it if necessary.
		/// </summary>
		/// <param name="folderPath">The full path of the folder.</param>
		public void EnsureFolder(string folderPath)
		{
			Guard.IsNotNullOrWhiteSpace(folderPath, nameof(folderPath));

			var preparedPath = PreparePath(folderPath);

			if (IsFolder(preparedPath))
			{
				return;
			}

			var isFile = IsFile(preparedPath);
			// A file already at the path makes this throw instead of trying to create a folder on
			// top of it.
			Guard.IsFalse(isFile, nameof(isFile));

			Directory.CreateDirectory(preparedPath);
		}

		/// <summary>
		/// Copies a file from the specified source path to the specified destination path.
		/// </summary>
		/// <param name="sourcePath">The source path of the file to be copied.</param>
		/// <param name="destinationPath">The target path of the new file to be copied.</param>
		/// <returns>A task representing the outcome of the copy operation</returns>
		public Task CopyFile(string sourcePath, string destinationPath, IExecutionStatus? status = null)
		{
			return CopyFiles(ReadOnlyArray.AsReadOnlyArrayOf(new PathChange(sourcePath, destinationPath)), status);
		}

		/// <summary>
		/// Begins a single file copy operation for each pair of paths represented by the specified change collection.
		/// </summary>
		/// <param name="paths">A collection of pairs, each denoting the source and destination paths required for an individual file copy.</param>
		/// <returns>A task representing the outcome of the copy operation</returns>
		public async Task CopyFiles(IReadOnlyArray<PathChange> paths, IExecutionStatus? status = null)
		{
			using var token = CopyFileOp.CreateToken();

			await token.Run(paths, CopyFilesInternal, ExecutionHint.None, 0, status);
		}

		protected Task CopyFilesInternal(IReadOnlyArray<PathChange> paths, IExecutionStatus status)
		{
			// Each file gets an equal share of the progress bar whatever its size; for example
			// with 4 files, the second file halfway done reports 0.25 + 0.25 * 0.5 = 0.375.
			var step = 1f / paths.Count;
			var progress = 0f;

			foreach (var change in paths)
			{
				var from = change.From;
				var to = change.To;

				Guard.IsNotNullOrWhiteSpace(from, "sourcePath");
				Guard.IsNotNullOrWhiteSpace(to, "destinationPath");

				from = PreparePath(from);
				to = PreparePath(to);

				Guard.IsTrue(IsFile(from), "sourceExists");
				status.Message = $"Copying \"{Path.GetFileName(from)}\"...";

				// Copying a file onto itself would truncate it through FileMode.CreateNew, so the
				// copy is skipped and the batch moves on to the next pair.
				if (OblaRoContext.Paths.Comparer.IsSameFile(from, to))
				{
					// No need to copy same file to itself
					progress += step;
					status.SetPercentComplete(progress, 1);
					continue;
				}

				var buffer = new byte[1_048_576];

				using (var inStream = new FileStream(from, FileMode.Open, FileAccess.Read))
				{
					var total = inStream.Length;

					// CreateNew throws if the destination already exists, so an existing file is
					// never overwritten here; callers have to pick a free path first.
					using (var outStream = new FileStream(to, FileMode.CreateNew, FileAccess.Write))
					{
						var count = 0L;
						var read = 0;

						while ((read = inStream.Read(buffer, 0, buffer.Length)) > 0)
						{
							count += read;

							// On cancellation the partial destination is removed; failures while
							// removing it are ignored, and progress continues with the next pair.
							if (status.CancellationToken.IsCancellationRequested)
							{
								try
								{
									outStream.Flush();
									outStream.Close();
									File.Delete(to);
								}
								catch (UnauthorizedAccessException)
								{
								}
								catch (IOException)
								{
								}

								break;
							}

							outStream.Write(buffer, 0, read);
							var fraction = (float)count / (float)total;
							status.SetPercentComplete((progress + (step * fraction)), 1);
						}
					}
				}

				progress += step;
			}

			status.SetPercentComplete(1, 1);
			return Task.CompletedTask;
		}

		/// <summary>
		/// Download a file from the specified <paramref name="url"/> into the file specified in
		/// <paramref name="destination"/>. The file is downloaded synchronously because of the
		/// specific timeout set in <paramref name="timeoutSeconds"/>. If the download is
		/// incomplete or cancelled, the partially written file is deleted.
		/// </summary>
		/// <param name="url">The source of the download operation</param>
		/// <param name="destination">The path where the result of the download should be saved</param>
		/// <param name="timeoutSeconds">The number of seconds the download can take.</param>
		public async Task DownloadFile(string url, string destination, int timeoutSeconds = 1800, IExecutionStatus? status = null)
		{
			var timeoutArg = TimeSpan.FromSeconds(timeoutSeconds);
			var changeArg = new UriChange(url, destination);

			// When the caller supplies a status, the download runs synchronously on the calling
			// thread instead of through a DownloadOp token.
			if (status is not null)
			{
				DownloadFileInternal(changeArg, timeoutArg, status);
				return;
			}

			using var token = DownloadOp.CreateToken();

			await token.Run((s) =>
			{
				DownloadFileInternal(changeArg, timeoutArg, s);
			});
		}

		/// <summary>
		/// Determines if the file at the specified <paramref name="path"/> is currently tracked
		/// by an unfinished file operation started through <see cref="BeginFileOperation"/>.
		/// Provides a performance benefit over <see cref="IsFileLocked(string, bool)"/> but will
		/// not detect files that are opened outside the scope of this application.
		/// </summary>
		/// <param name="path">The full path of the file to be checked for usage</param>
		/// <returns>True if the file is being used; otherwise, false.</returns>
		public bool IsFileInUse(string path)
		{
			if (TryGetUncPath(path, out var localPath))
			{
				path = localPath;
			}

			// A path with no entry counts as not in use; this only sees operations started through
			// BeginFileOperation in this process.
			if (path is null || !Operations.TryGetValue(path, out var operation))
			{
				return false;
			}

			return !operation.IsCompleted;
		}

		/// <summary>
		/// Determines if the specified <paramref name="path"/> is currently locked by the file system due to
		/// another process already having an open <see cref="System.IO.FileStream"/> on the path.
		/// </summary>
		/// <param name="path">The file system path to be checked for a lock</param>
		/// <returns>True if the path is currently locked by another process; otherwise, false.</returns>
		public bool IsFileLocked(string path, bool checkWriteAccess = false)
		{
			try
			{
				if (path is null)
				{
					return false;
				}

				path = PreparePath(path);

				if (!File.Exists(path))
				{
					return false;
				}

				var access = checkWriteAccess ? FileAccess.ReadWrite : FileAccess.Read;
				var share = checkWriteAccess ? FileShare.None : FileShare.Read;

				// Opening with FileShare.None or FileShare.Read fails with IOException when
				// another handle conflicts, and that failure is read as the file being locked;
				// missing files and null paths report not locked.
				using (new FileStream(path, FileMode.Open, access, share))
				{
				}

				return false;
			}
			catch (IOException)
			{
				return true;
			}
		}

		/// <summary>
		/// Begins the specified file operation, adding details on the requested file as a tracking
		/// entry in the <see cref="Operations"/> collection. If another operation is already 
		/// active on the specified file, a <see cref="FileInUseException"/> will be thrown.
		/// </summary>
		/// <param name="file">The file to be operated on</param>
		/// <param name="onEnd">An optional <see cref="Action{T}"/> callback to indicate when the operation ends.</param>
		/// <returns>The newly created <see cref="IFileOperation"/> instance that's actively tracking this operation on the file.</returns>
		public IFileOperation BeginFileOperation(IFile file, Action<IFile>? onEnd = null)
		{
			// The end callback runs when the operation is disposed, so disposing the returned
			// IFileOperation is what removes the tracking entry; an operation that is never
			// disposed keeps its path marked in use.
			var operation = new FileOperation(file, (o) => EndFileOperation(o, onEnd).HandleFaulted(LogAspect.Tasks_BackgroundOperation));
			var path = file.Path;

			if (TryGetUncPath(path, out var localPath))
			{
				path = localPath;
			}

			Guard.IsNotNull(path, nameof(path));

			// TryAdd is atomic, so when two callers race for the same path, exactly one wins and
			// the other gets FileInUseException instead of both tracking the file.
			if (!Operations.TryAdd(path, operation))
			{
				throw new FileInUseException();
			}

			// The operation is still Pending at this point, and IsFileInUse counts any status
			// short of completed as in use, so this check holds straight after the add.
			Guard.IsTrue(IsFileInUse(path), "isInUse");

			operation.Status = FileOperationStatus.Processing;
			Notifier.RaiseEvent(FileOperationBegin, new FileEventArgs(file), false);

			return operation;
		}

		/// <summary>
		/// Ends the specified file operation, removing the details on the requested file as a tracking
		/// entry in the <see cref="Operations"/> collection.
		/// </summary>
		/// <param name="operation">The file operation to be removed from the internal tracking collection</param>
		private async Task EndFileOperation(IFileOperation operation, Action<IFile>? onEnd = null)
		{
			Guard.IsTrue(IsFileInUse(operation.File.Path), "isInUse");
			var path = operation.File.Path;

			if (TryGetUncPath(path, out var localPath))
			{
				path = localPath;
			}

			Guard.IsNotNull(path, nameof(path));

			// The key is resolved the same way BeginFileOperation resolved it, otherwise the entry
			// added there would not be found and removed here.
			Operations.TryRemove(path, out var op);
			op.Status = FileOperationStatus.CompletedSuccessfully;
			// The entry is already gone and the status is completed before this pause, so
			// IsFileInUse reports false while onEnd and FileOperationEnd are still pending for
			// about 100 ms.
			await Task.Delay(100);
			onEnd?.Invoke(op.File);
			Notifier.RaiseEvent(FileOperationEnd, new FileEventArgs(op.File), false).HandleFaulted(LogAspect.Tasks_BackgroundOperation);
		}

		protected static void DownloadFileInternal(UriChange paths, TimeSpan timeout, IExecutionStatus status)
		{
			var request = WebRequest.Create(paths.From);
			request.Timeout = (int)timeout.TotalMilliseconds;

			using (var response = request.GetResponse())
			{
				var total = response.ContentLength;

				const int bufSize = 256 * 1024;
				var buffer = new byte[bufSize];
				long count = 0L;

				status.ThrowIfCancellationRequested();

				try
				{
					using (var outFileStream = System.IO.File.Create(paths.To.LocalPath))
					{
						using (var inStream = response.GetResponseStream())
						{
							// The loop relies on ContentLength; when the server sends no length,
							// total is -1 and the loop reads until the stream ends.
							while (total < 0 || count < total)
							{
								status.ThrowIfCancellationRequested();
								var length = inStream.Read(buffer, 0, bufSize);

								if (length <= 0)
								{
									break;
								}

								outFileStream.Write(buffer, 0, length);
								count += length;
								status.SetPercentComplete((float)count, (float)total);
							}
						}
					}
				}
				finally
				{
					// The partly written file is deleted when fewer bytes arrived than were
					// announced or when the download was cancelled, so no truncated file is left
					// behind.
					if (count < total || status.CancellationToken.IsCancellationRequested)
					{
						try
						{
							System.IO.File.Delete(paths.To.LocalPath);
						}
						catch
						{ }
					}
				}
			}
		}

		protected virtual bool IsFileLockedException(IOException ex)
		{
			// Subclasses should override this to determine the platform-specific results for this exception.
			return false;
		}

		protected static string TrimPath(string path)
		{
			// Remove the trailing / at the end of the path, if any

			if (path is null || path.Length <= 2)
			{
				return path;
			}

			var first = path[0];
			var second = path[1];

			// if we have a path with a leading /, trim it
			if (PathHelper.PathSeparators.Contains(first) && !PathHelper.PathSeparators.Contains(second))
			{
				path = path[1..];
			}

			return path!.TrimEnd(PathHelper.PathSeparators);
		}

		protected static string[] SplitPath(string? path)
		{
			return path?.Split(PathHelper.PathSeparators, StringSplitOptions.RemoveEmptyEntries) ?? Array.Empty<string>();
		}

		/// <summary>
		/// Defines the regular expression that searches for potential incrementable folders by
		/// looking for a specifically formatted folder name that contains a number within a pair
		/// of parenthesis at the end. For example, "Folder (1)" or "My Folder (537)" will both
		/// match this pattern, and this can then be used to strip the number from the end, start
		/// a conflicting path from 2, and increments until no conflict is found. This often comes
		/// in handy when selecting a new folder path after encountering an already existing folder,
		/// such as returning "C:\Depositions (2)" when the specified path, "C:\Depositions", already
		/// exists.
		/// </summary>
		private static Regex CreateIncrementableFolderNameRegex() => new(@".+ \((?<num>\d+)\)$");

		/// <summary>
		/// Defines the regular expression that searches for potential incrementable filenames by
		/// looking for a specifically formatted filename that contains a number within a pair
		/// of parenthesis at the end before the extension. For example, "MyFile (1).txt" or
		/// "Video (537).mp4" will both match this pattern, and this can then be used to strip the
		/// number from the end, start a conflicting path from 2, and increments until no
		/// conflict is found. This often comes in handy when selecting a new file path after
		/// encountering an already existing file, such as returning "C:\Videos\MyVideo (2).mp4"
		/// when the specified path, "C:\Videos\MyVideo.mp4", already exists.
		/// </summary>
		private static Regex CreateIncrementableFilenameRegex() => new(@".+ \((?<num>\d+)\)\.[a-zA-Z0-9]+$");

		protected WorkOperation DownloadOp { get; }
		protected WorkOperation CopyFileOp { get; }
		protected IMediaContext MediaContext => _mediaContext.Value;
		protected INavigationService NavigationService => _navigationService.Value;
		public IAppSettings AppSettings => OblaRoContext.AppSettings;
		public IPaths Paths => OblaRoContext.Paths;

		/// <summary>
		/// Static, so every FileManager instance shares one tracking table; the key is the file
		/// path, mapped to its local form when TryGetUncPath succeeds, so the same file reached
		/// through a mapped drive and through its UNC path resolves to one entry.
		/// </summary>
		private static ConcurrentDictionary<string, FileOperation> Operations { get; } = new();

		protected class FileOperation : DisposableObject, IFileOperation
		{
			public FileOperation(IFile file, Action<IFileOperation>? onEnd = null)
			{
				Status = FileOperationStatus.Pending;
				File = file;
				OnEnd = onEnd;
			}

			protected override void Dispose(bool disposing)
			{
				base.Dispose(disposing);

				if (disposing)
				{
					OnEnd?.Invoke(this);
				}
			}

			private Action<IFileOperation>? OnEnd { get; }
			public IFile File { get; }
			public FileOperationStatus Status { get; set; }
			public Exception? Error { get; set; }
			public bool IsCompleted => Status is FileOperationStatus.CompletedSuccessfully or FileOperationStatus.CompletedWithErrors;
		}
	}
}
