using OblaRo.Collections;
using OblaRo.Comparers;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Settings;
using OblaRo.Threading;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace OblaRo.Services
{
	/// <summary>
	/// Registers media files into the open case: a registration is made for each media file found
	/// under the given paths (a folder of page images becoming one document when foldered media are
	/// combined), prepared into its pages or segments, checked for ID and Bates conflicts, and then
	/// stored with its files copied into the case folder of its media type.
	/// </summary>
	[ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(IMediaRegistrar))]
	public class MediaRegistrar : CaseScopedService, IMediaRegistrar
	{
		private readonly Lazy<IMediaContext> _mediaContext;
		private readonly object _idCacheLock = new();
		private List<string>? _idCache;

		public MediaRegistrar(ICaseContextSource caseContext, IDataContext dataContext,
			Lazy<IMediaContext> mediaContext, Lazy<IOblaRoContext> oblaRoContext)
			: base(caseContext, oblaRoContext)
		{
			DataContext = dataContext;
			_mediaContext = mediaContext;
		}

		#region Paths

		/// <summary>
		/// Only the extension decides: page images and PDFs register as documents, video and audio
		/// files as audiovisuals.
		/// </summary>
		public bool IsValidRegistrationFilePath(string path)
		{
			return GetMediaType(path) != MediaType.None;
		}

		/// <summary>
		/// True when any path is a registrable file or a folder holding one at any depth.
		/// </summary>
		public bool HasValidMediaRegistrationPath(IReadOnlyArray<string> paths)
		{
			return paths?.Any(HasValidMediaRegistrationPath) == true;
		}

		private bool HasValidMediaRegistrationPath(string path)
		{
			if (FileManager.IsFile(path))
				return IsValidRegistrationFilePath(path);

			if (!FileManager.IsFolder(path) || IsSkipped(path))
				return false;

			try
			{
				return Directory.EnumerateFileSystemEntries(path).Any(HasValidMediaRegistrationPath);
			}
			catch (Exception e) when (e.Unwrap() is UnauthorizedAccessException)
			{
				// A folder that cannot be read holds nothing to register.
				return false;
			}
		}

		private MediaType GetMediaType(string path)
		{
			if (string.IsNullOrWhiteSpace(path))
				return MediaType.None;

			if (FileManager.IsMediaPath(path, MediaType.Document) || PathHelper.HasExtension(path, Settings.PdfFileExtensions))
				return MediaType.Document;

			if (FileManager.IsMediaPath(path, MediaType.Audiovisual))
				return MediaType.Audiovisual;

			return MediaType.None;
		}

		/// <summary>
		/// Hidden entries and those whose names begin with a dot are left out of folders.
		/// </summary>
		private static bool IsSkipped(string path)
		{
			return Path.GetFileName(path).StartsWith(".") ||
				new DirectoryInfo(path).Attributes.HasFlag(FileAttributes.Hidden);
		}

		private bool IsPageFile(string path) => FileManager.IsImagePath(path);

		#endregion

		#region Registrations

		/// <summary>
		/// Without a root, each path is taken relative to its own parent folder, so a dropped
		/// folder keeps its name inside the case folder.
		/// </summary>
		public IReadOnlyArray<MediaRegistration> CreateRegistrations(IReadOnlyArray<string> paths,
			string registrationRootPath = null, CancellationToken token = default)
		{
			var registrations = new List<MediaRegistration>();

			foreach (var path in paths ?? ReadOnlyArray<string>.Empty)
			{
				token.ThrowIfCancellationRequested();

				var rootPath = registrationRootPath ?? Path.GetDirectoryName(path.TrimEnd(PathHelper.PathSeparators)) ?? path;
				if (FileManager.IsFolder(path))
					AddFolderRegistrations(path, rootPath, registrations, token);
				else if (FileManager.IsFile(path) && IsValidRegistrationFilePath(path))
					registrations.Add(CreateRegistration(path, null, rootPath, GetMediaType(path)));
			}

			// A document and another media of the same name would share an ID; the other media
			// takes its media type as a suffix instead.
			var documentIds = new HashSet<string>(registrations
				.Where(r => r.L1Media.MediaType == MediaType.Document)
				.Select(r => r.L1Media.Id)
				.WhereNotNull(), BarcodeComparer.Default);
			var delimiter = GetDelimiter();
			foreach (var reg in registrations.Where(r => r.L1Media.MediaType != MediaType.Document && documentIds.Contains(r.L1Media.Id ?? string.Empty)))
				reg.ResetIdAndName(delimiter, Settings.DelimiterOccurrence, true);

			return registrations.AsReadOnlyArray();
		}

		/// <summary>
		/// The page images directly in a folder form one document named after the folder when
		/// foldered media are combined, otherwise a document each; every other media file is a
		/// registration of its own. Subfolders are searched the same way.
		/// </summary>
		private void AddFolderRegistrations(string folderPath, string rootPath,
			List<MediaRegistration> registrations, CancellationToken token)
		{
			token.ThrowIfCancellationRequested();
			if (IsSkipped(folderPath))
				return;

			try
			{
				var files = Directory.EnumerateFiles(folderPath)
					.Where(f => !IsSkipped(f) && IsValidRegistrationFilePath(f))
					.OrderBy(f => Path.GetFileName(f), BarcodeComparer.Default)
					.ToReadOnly();
				var pageFiles = files.Where(IsPageFile).ToReadOnly();

				if (pageFiles.Count > 0)
				{
					if (Settings.CombineFolderedMediaAsL1)
						registrations.Add(CreateRegistration(folderPath, pageFiles, rootPath, MediaType.Document));
					else
						foreach (var file in pageFiles)
							registrations.Add(CreateRegistration(file, ReadOnlyArray.AsReadOnlyArrayOf(file), rootPath, MediaType.Document));
				}

				foreach (var file in files.Except(pageFiles))
					registrations.Add(CreateRegistration(file, null, rootPath, GetMediaType(file)));

				foreach (var subfolder in Directory.EnumerateDirectories(folderPath))
					AddFolderRegistrations(subfolder, rootPath, registrations, token);
			}
			catch (Exception e) when (e.Unwrap() is UnauthorizedAccessException)
			{
				Log.Warning(e.Message, LogAspect.Media_Registration, e.ToString());
			}
		}

		private MediaRegistration CreateRegistration(string sourcePath, IReadOnlyArray<string>? childSourcePaths,
			string rootPath, MediaType mediaType)
		{
			var record = (IL1MediaWithFile)DataContext.CreateRecord(mediaType);
			// The record's file is the first of its files until registration places them.
			record.Filename = Path.GetFileName(childSourcePaths?.FirstOrDefault() ?? sourcePath);
			record.RegisteredFrom = sourcePath;

			if (!FileManager.TryGetRelativePath(rootPath, sourcePath, out var relativeSourcePath) || relativeSourcePath.Length == 0)
				relativeSourcePath = Path.GetFileName(sourcePath);

			var registration = new MediaRegistration(record, sourcePath, childSourcePaths, relativeSourcePath);
			registration.ResetIdAndName(GetDelimiter(), Settings.DelimiterOccurrence);
			return registration;
		}

		/// <summary>
		/// Builds the registration's pages or segments from its files and records the file errors
		/// found; returns the number of pages or segments.
		/// </summary>
		public int PrepareRegistration(MediaRegistration registration, IExecutionStatus status)
		{
			var token = status.CancellationToken;
			var record = registration.L1Media;
			var sourcePaths = registration.AllSourcePaths;
			var children = new List<IL2MediaWithFile>();
			var errors = MediaRegistrationStatus.NoStatus;
			float each = 1f / Math.Max(1, sourcePaths.Count);

			registration.L2Media.Clear();

			foreach (var path in sourcePaths)
			{
				token.ThrowIfCancellationRequested();

				if (!FileManager.IsFile(path))
				{
					errors |= MediaRegistrationStatus.FileMissing;
					continue;
				}

				if (record is Document document && !registration.IsSourceFoldered && FileManager.IsPdfPath(path))
					errors |= AddPdfPages(document, path, children, token);
				else if (record is Audiovisual audiovisual)
					errors |= AddSegment(audiovisual, path, children, token);
				else if (record is Document imageDocument)
					children.Add(CreatePage(imageDocument, path));
				else
					errors |= MediaRegistrationStatus.FileFormatNotSupported;

				status.PercentComplete += each;
			}

			registration.L2Media.AddRange(children.AsReadOnlyArray());
			registration.Status = errors != MediaRegistrationStatus.NoStatus ? errors : MediaRegistrationStatus.Ok;
			status.PercentComplete = 1f;
			return children.Count;
		}

		/// <summary>
		/// A page for each page of the PDF, each pointing at its page of the shared file.
		/// </summary>
		private MediaRegistrationStatus AddPdfPages(Document document, string path, List<IL2MediaWithFile> pages, CancellationToken token)
		{
			int pageCount;
			try
			{
				var pdfDocument = MediaContext.MediaProvider.GetPdfDocument(path, true);
				using (pdfDocument.HoldReference(token))
				{
					pageCount = pdfDocument.GetPageCount(token);
				}
			}
			catch (OperationCanceledException)
			{
				throw;
			}
			catch (Exception e)
			{
				Log.Warning($"The PDF '{path}' could not be read.", LogAspect.Media_Registration, e.ToString());
				return e switch
				{
					PdfEncryptionUnsupportedException => MediaRegistrationStatus.FileEncryptionNotSupported,
					PdfFormatUnsupportedException => MediaRegistrationStatus.FileFormatNotSupported,
					_ => MediaRegistrationStatus.FileInvalid,
				};
			}

			// The stored size and count are what the page count check compares the file against.
			var attributes = document.GetAttributes();
			attributes.FileSize = new FileInfo(path).Length;
			attributes.FilePageCount = pageCount;

			for (int pageNumber = 1; pageNumber <= pageCount; pageNumber++)
			{
				var page = document.CreateChild();
				page.Filename = $":{pageNumber}";
				page.Parent = document;
				pages.Add(page);
			}

			return MediaRegistrationStatus.NoStatus;
		}

		private Page CreatePage(Document document, string path)
		{
			var page = document.CreateChild();
			page.Filename = Path.GetFileName(path);
			page.Parent = document;
			// Page filenames give the Bates numbers when the settings say so, as the registration
			// dialog does when the option changes.
			if (Settings.FilenamesAreBates)
				page.BatesNumber = Path.GetFileNameWithoutExtension(path);
			return page;
		}

		/// <summary>
		/// A segment playing the whole file; its length comes from the probe.
		/// </summary>
		private MediaRegistrationStatus AddSegment(Audiovisual audiovisual, string path, List<IL2MediaWithFile> segments, CancellationToken token)
		{
			var segment = CreateSegment(audiovisual, path);
			try
			{
				SetLengthFromProbe(segment, path, token);
			}
			catch (OperationCanceledException)
			{
				throw;
			}
			catch (Exception e)
			{
				Log.Warning($"The media file '{path}' could not be read.", LogAspect.Media_Registration, e.ToString());
				return MediaRegistrationStatus.FileInvalid;
			}

			segments.Add(segment);
			return MediaRegistrationStatus.NoStatus;
		}

		private AudiovisualSegment CreateSegment(Audiovisual audiovisual, string path)
		{
			var segment = audiovisual.CreateChild();
			segment.Filename = Path.GetFileName(path);
			segment.Parent = audiovisual;
			segment.Limit = segment.CreateLimit();
			return segment;
		}

		/// <summary>
		/// The segment plays to the end of the file when the probe reads its length.
		/// </summary>
		private void SetLengthFromProbe(AudiovisualSegment segment, string path, CancellationToken token = default)
		{
			var info = MediaContext.AudiovisualProbe.GetMediaInfo(path, token);
			if (info?.IsDurationValid == true)
				segment.Limit!.SetEndTime(info.Duration);
		}

		#endregion

		#region Validation

		/// <summary>
		/// Flags IDs that are invalid, that two registrations share, or that stored media hold.
		/// </summary>
		public async Task ValidateL1Ids(IReadOnlyArray<MediaRegistration> registrations, CancellationToken token = default)
		{
			if (!CaseContext.TryHold(out var caseContext))
				return;

			using (caseContext)
			{
				var storedIds = new HashSet<string>(await GetStoredIds(caseContext, token), BarcodeComparer.Default);
				var idCounts = registrations
					.Select(r => r.L1Media.Id)
					.WhereNotNull()
					.GroupBy(id => id, BarcodeComparer.Default)
					.ToDictionary(g => g.Key, g => g.Count(), BarcodeComparer.Default);

				foreach (var reg in registrations)
				{
					token.ThrowIfCancellationRequested();

					var id = reg.L1Media.Id;
					var idStatus = MediaRegistrationStatus.NoStatus;
					if (string.IsNullOrWhiteSpace(id) || !BarcodeHelper.IsValidId(id) ||
						!MediaId.TryParse(id, out var mediaId) || mediaId.Level != 1)
					{
						idStatus = MediaRegistrationStatus.IdInvalid;
					}
					else
					{
						if (idCounts[id] > 1)
							idStatus |= MediaRegistrationStatus.IdConflictWithNew;
						if (storedIds.Contains(id))
							idStatus |= MediaRegistrationStatus.IdConflictWithExisting;
					}

					reg.Status = (reg.Status & ~(MediaRegistrationStatus.FatalIdErrorMask | MediaRegistrationStatus.IdConflictWithExisting)) | idStatus;
				}
			}
		}

		/// <summary>
		/// Checks the Bates numbers of the pages: an empty one is invalid, and one that another new
		/// page or a stored record holds is a conflict. Returns the conflicting numbers.
		/// </summary>
		public async Task<IReadOnlyArray<string>> ValidateBatesNumbers(IReadOnlyArray<MediaRegistration> registrations, CancellationToken token = default)
		{
			if (!CaseContext.TryHold(out var caseContext))
				return ReadOnlyArray<string>.Empty;

			using (caseContext)
			{
				var documents = registrations.Where(r => r.L1Media.MediaType == MediaType.Document).ToReadOnly();
				foreach (var reg in registrations)
					reg.Status &= ~(MediaRegistrationStatus.BatesConflict | MediaRegistrationStatus.BatesInvalid);

				foreach (var reg in documents.Where(r => !r.L1Media.IsFileShared && r.L2Media.Any(p => string.IsNullOrWhiteSpace(p.BatesNumber))))
					reg.Status |= MediaRegistrationStatus.BatesInvalid;

				var batesNumbers = documents
					.SelectMany(r => r.L2Media.ReadOnly)
					.Select(p => p.BatesNumber)
					.Where(b => !string.IsNullOrWhiteSpace(b))
					.ToReadOnly();
				if (batesNumbers.Count == 0)
					return ReadOnlyArray<string>.Empty;

				var conflicts = new HashSet<string>(batesNumbers
					.GroupBy(b => b, StringComparer.OrdinalIgnoreCase)
					.Where(g => g.Count() > 1)
					.Select(g => g.Key), StringComparer.OrdinalIgnoreCase);

				var stored = await caseContext.Repository.Read(r => r.SelectBatesNumbersByPrimaryKey(
					batesNumbers.Distinct(StringComparer.OrdinalIgnoreCase).ToReadOnly(), token), token);
				conflicts.UnionWith(stored.Values.WhereNotNull());

				foreach (var reg in documents.Where(r => r.L2Media.Any(p => p.BatesNumber != null && conflicts.Contains(p.BatesNumber))))
					reg.Status |= MediaRegistrationStatus.BatesConflict;

				return batesNumbers.Where(conflicts.Contains).Distinct(StringComparer.OrdinalIgnoreCase).ToReadOnly();
			}
		}

		#endregion

		#region Registration

		/// <summary>
		/// Stores the registrations whose files were found valid. Files outside the case folder of
		/// their media type are copied into it, under their path relative to the registration
		/// root. An ID held by stored media is replaced as the registration's conflict resolution
		/// says; otherwise the first free ID is taken.
		/// </summary>
		public async Task<IReadOnlyArray<IL1MediaWithFile>> RegisterMedia(IReadOnlyArray<MediaRegistration> registrations, IExecutionStatus status)
		{
			if (!CaseContext.TryHold(out var caseContext))
				throw new CaseNotAvailableException();

			using (caseContext)
			{
				var toRegister = registrations
					.WhereNotNull()
					.Where(r => (r.Status & MediaRegistrationStatus.FatalFileErrorMask) == 0)
					.ToReadOnly();
				if (toRegister.Count == 0)
					return ReadOnlyArray<IL1MediaWithFile>.Empty;

				var registered = new List<IL1MediaWithFile>();
				var takenIds = new List<string>();
				var added = new List<MediaRegistration>();
				var copies = new List<PathChange>();
				float each = 0.5f / toRegister.Count;
				status.Message = "Adding media...";

				using (var repo = await caseContext.Repository.OpenReadWrite(status.CancellationToken))
				{
					takenIds.AddRange(await GetStoredIds(repo, status.CancellationToken));

					foreach (var reg in toRegister)
					{
						status.ThrowIfCancellationRequested();

						var record = reg.L1Media;
						PlaceFiles(reg, caseContext, copies);

						var stored = reg.ConflictResolutionMethod is MediaRegistrationConflictResolutionMethod.ReplaceAndDeleteAssociatedRecords
							or MediaRegistrationConflictResolutionMethod.ReplaceAndUpdateAssociatedRecords
							? await FindStoredMedia(repo, record.Id)
							: null;

						if (stored is not null)
						{
							// Records can follow the new file only into a stored media of the same
							// type; otherwise the stored media goes with them.
							if (reg.ConflictResolutionMethod == MediaRegistrationConflictResolutionMethod.ReplaceAndUpdateAssociatedRecords &&
								stored.MediaType == record.MediaType)
							{
								registered.Add(await UpdateStoredMedia(repo, stored, reg));
								status.PercentComplete += each;
								continue;
							}

							await ReplaceMedia(repo, ReadOnlyArray.AsReadOnlyArrayOf<IMediaRecord>(stored), null);
							takenIds.RemoveAll(i => BarcodeComparer.Default.Equals(i, stored.Id));
						}

						record.Id = BarcodeHelper.GetFirstAvailableId(record.Id, takenIds, true);
						takenIds.Add(record.Id);
						added.Add(reg);
						registered.Add(record);
						status.PercentComplete += each;
					}

					foreach (var folder in copies.Select(c => Path.GetDirectoryName(c.To)).Distinct())
						FileManager.EnsureFolder(folder);
					await FileManager.CopyFiles(copies.AsReadOnlyArray(), status.ToRange(0.3f));

					var records = added.SelectToReadOnly(r => r.L1Media);
					await repo.Insert(records);

					// The children take their parent's key now that it has one.
					var children = added.SelectMany(r => r.L2Media.ReadOnly.Select(c => (Parent: r.L1Media, Child: c))).ToList();
					foreach (var (parent, child) in children)
						child.ParentPrimaryKey = parent.DatabaseId.PrimaryKey;
					await repo.Insert(children.Select(c => c.Child).ToReadOnly());
					await repo.Insert(children.Select(c => c.Child).OfType<ISegmentRecord>().Select(s => s.Limit).WhereNotNull().ToReadOnly());

					foreach (var reg in added)
						reg.L1Media.Children!.SetItems(reg.L2Media.ReadOnly);

					await repo.UpdateChildCounts(registered.SelectToReadOnly(r => r.DatabaseId), status.CancellationToken);
					await repo.CommitChanges();
				}

				// The cache follows the IDs this registration took and freed.
				lock (_idCacheLock)
					_idCache = takenIds;

				status.PercentComplete = 1f;
				return registered.AsReadOnlyArray();
			}
		}

		/// <summary>
		/// Sets where the registration's files will lie in the case: a file already in the case
		/// folder of its media type stays there, any other is planned to be copied in under the
		/// first free name at its path relative to the registration root.
		/// </summary>
		private void PlaceFiles(MediaRegistration registration, ICaseContext caseContext, List<PathChange> copies)
		{
			var record = registration.L1Media;
			var caseFolderPath = caseContext.CasePaths.GetAbsoluteFolderPath(record.MediaType.ToCaseFolder());
			var relativeFolder = FileManager.IsFolder(registration.SourcePath)
				? registration.RelativeSourcePath
				: Path.GetDirectoryName(registration.RelativeSourcePath) ?? string.Empty;
			var planned = copies.Select(c => c.To).ToList();
			var sourcePaths = registration.AllSourcePaths;
			var filenames = new string[sourcePaths.Count];
			string? folder = null;

			for (int i = 0; i < sourcePaths.Count; i++)
			{
				var source = sourcePaths[i];
				if (!FileManager.TryGetRelativePath(caseFolderPath, source, out var relativePath))
				{
					var destination = FileManager.GetFirstAvailableFilePath(
						Path.Combine(caseFolderPath, relativeFolder, Path.GetFileName(source)), planned.AsReadOnlyArray());
					copies.Add(new PathChange(source, destination));
					planned.Add(destination);
					FileManager.TryGetRelativePath(caseFolderPath, destination, out relativePath);
				}

				folder ??= Path.GetDirectoryName(relativePath) ?? string.Empty;
				filenames[i] = Path.GetFileName(relativePath);
			}

			record.RelativePath = folder;
			record.Filename = filenames.FirstOrDefault() ?? record.Filename;

			// Pages of a shared file keep pointing at their page of it; the others at their file.
			var ownFiles = !record.IsFileShared;
			for (int i = 0; i < registration.L2Media.Count; i++)
			{
				var child = registration.L2Media[i];
				child.RelativePath = folder;
				if (ownFiles && i < filenames.Length)
					child.Filename = filenames[i];
			}
		}

		/// <summary>
		/// The stored media takes the registration's file, name and pages or segments in place, so
		/// the records that refer to it or to its children keep doing so. Children beyond the new
		/// count are deleted; new ones are added.
		/// </summary>
		private async Task<IL1MediaWithFile> UpdateStoredMedia(IRepositoryReadWriteContext repo, IL1MediaWithFile stored, MediaRegistration registration)
		{
			var record = registration.L1Media;
			await repo.LoadChildren(ReadOnlyArray.AsReadOnlyArrayOf<IParentRecord>(stored));

			stored.Name = record.Name;
			stored.Filename = record.Filename;
			stored.RelativePath = record.RelativePath;
			stored.RegisteredFrom = record.RegisteredFrom;
			if (stored is Document storedDocument && record is Document document)
				document.GetAttributes().CopyTo(storedDocument.GetAttributes());

			var storedChildren = stored.Children!.ReadOnly.OfType<IL2MediaWithFile>().ToReadOnly();
			var newChildren = registration.L2Media.ReadOnly;
			var updated = new List<IRecord> { stored };
			var inserted = new List<IL2MediaWithFile>();

			for (int i = 0; i < newChildren.Count; i++)
			{
				var child = newChildren[i];
				if (i < storedChildren.Count)
				{
					var storedChild = storedChildren[i];
					storedChild.Filename = child.Filename;
					storedChild.RelativePath = child.RelativePath;
					if (!string.IsNullOrWhiteSpace(child.BatesNumber))
						storedChild.BatesNumber = child.BatesNumber;
					if (storedChild is ISegmentRecord { Limit: Limit storedLimit } && child is ISegmentRecord { Limit: Limit limit })
					{
						storedLimit.SetBeginTime(limit.StartTime);
						storedLimit.SetEndTime(limit.StopTime);
						updated.Add(storedLimit);
					}
					updated.Add(storedChild);
				}
				else
				{
					child.Parent = stored;
					child.ParentPrimaryKey = stored.DatabaseId.PrimaryKey;
					child.DisplayOrder = 0;
					inserted.Add(child);
				}
			}

			var removed = storedChildren.Skip(newChildren.Count).ToReadOnly();
			if (removed.Count > 0)
				await ReplaceMedia(repo, removed.ToReadOnly<IMediaRecord>(), null);

			await repo.Update(updated.AsReadOnlyArray());
			await repo.Insert(inserted.AsReadOnlyArray());
			await repo.Insert(inserted.OfType<ISegmentRecord>().Select(s => s.Limit).WhereNotNull().ToReadOnly());

			stored.Children.SetItems(storedChildren.Take(newChildren.Count).Concat(inserted).ToReadOnly());
			return stored;
		}

		private static async Task<IL1MediaWithFile?> FindStoredMedia(IRepositoryReadContext repo, string id)
		{
			var filter = new RecordFilterList(new MediaTypeInFilter(MediaRecord.AllMediaTypes), new L1BarcodeBeginsWithFilter(id));
			return (await repo.Select<IL1Media>(new RecordRange(filter, null)))
				.OfType<IL1MediaWithFile>()
				.FirstOrDefault(m => BarcodeComparer.Default.Equals(m.Id, id));
		}

		/// <summary>
		/// Without a suffix, the media are deleted with their descendants and the records attached
		/// to any of them.
		/// </summary>
		public async Task ReplaceMedia(IReadOnlyArray<IMediaRecord> media, string keepReplacedMediaAndAddSuffix = null)
		{
			if (!CaseContext.TryHold(out var caseContext))
				throw new CaseNotAvailableException();

			using (caseContext)
			using (var repo = await caseContext.Repository.OpenReadWrite())
			{
				await ReplaceMedia(repo, media, keepReplacedMediaAndAddSuffix);
				await repo.CommitChanges();
			}

			// The IDs were changed or removed outside a registration.
			ClearIdCache();
		}

		private async Task ReplaceMedia(IRepositoryReadWriteContext repo, IReadOnlyArray<IMediaRecord> media, string? suffix)
		{
			if (media.Count == 0)
				return;

			if (suffix is not null)
			{
				var takenIds = (await GetStoredIds(repo, default)).ToList();
				foreach (var record in media.OfType<IL1Media>())
				{
					record.Id = BarcodeHelper.GetFirstAvailableId(record.Id + suffix, takenIds);
					takenIds.Add(record.Id);
				}

				await repo.Update(media);
				return;
			}

			var ids = media.SelectToReadOnly(m => m.DatabaseId);
			var all = ids.Concat(await repo.FindDescendantDatabaseIds(ids)).ToReadOnly();
			var attached = await repo.FindDatabaseIdsHavingAttachments(all);
			await repo.Delete(all.Concat(attached).Distinct().ToReadOnly());
		}

		/// <summary>
		/// Adds a page for each file to the document, each file copied into the document's folder
		/// when it lies elsewhere.
		/// </summary>
		public Task<IReadOnlyArray<Page>> AddChildren(IReadOnlyArray<string> paths, Document parent)
		{
			return AddChildren(paths, parent, CreatePage);
		}

		/// <summary>
		/// Adds a segment for each file to the audiovisual, each file copied into its folder when
		/// it lies elsewhere.
		/// </summary>
		public Task<IReadOnlyArray<AudiovisualSegment>> AddChildren(IReadOnlyArray<string> paths, Audiovisual parent)
		{
			return AddChildren(paths, parent, (audiovisual, path) =>
			{
				var segment = CreateSegment(audiovisual, path);
				SetLengthFromProbe(segment, path);
				return segment;
			});
		}

		private async Task<IReadOnlyArray<TChild>> AddChildren<TParent, TChild>(IReadOnlyArray<string> paths, TParent parent,
			Func<TParent, string, TChild> createChild)
			where TParent : class, IL1MediaWithFile
			where TChild : class, IL2MediaWithFile
		{
			if (!CaseContext.TryHold(out var caseContext))
				throw new CaseNotAvailableException();

			using (caseContext)
			{
				var folderPath = parent.GetAbsoluteFolderPath();
				var children = new List<TChild>();
				var copies = new List<PathChange>();
				var planned = new List<string>();

				foreach (var path in paths)
				{
					var destination = path;
					if (!OblaRoContext.Paths.Comparer.Equals(Path.GetDirectoryName(path), folderPath))
					{
						destination = FileManager.GetFirstAvailableFilePath(Path.Combine(folderPath, Path.GetFileName(path)),
							planned.AsReadOnlyArray());
						copies.Add(new PathChange(path, destination));
						planned.Add(destination);
					}

					var child = createChild(parent, destination);
					child.RelativePath = parent.RelativePath;
					children.Add(child);
				}

				FileManager.EnsureFolder(folderPath);
				await FileManager.CopyFiles(copies.AsReadOnlyArray());

				using (var repo = await caseContext.Repository.OpenReadWrite())
				{
					await repo.LoadChildren(ReadOnlyArray.AsReadOnlyArrayOf<IParentRecord>(parent));
					var added = children.AsReadOnlyArray();
					await repo.Insert(added);
					await repo.Insert(added.OfType<ISegmentRecord>().Select(s => s.Limit).WhereNotNull().ToReadOnly());
					parent.Children!.AddRange(added);
					await repo.UpdateChildCounts(ReadOnlyArray.AsReadOnlyArrayOf(parent.DatabaseId));
					await repo.CommitChanges();
					return added;
				}
			}
		}

		#endregion

		#region Annotations

		public async Task<T> CopyAnnotationRecord<T>(T source, IAnnotateableRecord destination, int index) where T : class, IAnnotationRecord
		{
			if (!CaseContext.TryHold(out var caseContext))
				throw new CaseNotAvailableException();

			using (caseContext)
			using (var repo = await caseContext.Repository.OpenReadWrite())
			{
				var copy = await CopyAnnotationRecord(source, destination, index, repo);
				await repo.CommitChanges();
				return copy;
			}
		}

		/// <summary>
		/// Stores a copy of the annotation, no longer shared with any other, at the index among the
		/// destination's annotations, with a copy of its annotation file under the copy's own name.
		/// The caller commits.
		/// </summary>
		public async Task<T> CopyAnnotationRecord<T>(T source, IAnnotateableRecord destination, int index, IRepositoryReadWriteContext repo) where T : class, IAnnotationRecord
		{
			await repo.LoadChildren(ReadOnlyArray.AsReadOnlyArrayOf<IParentRecord>(destination));

			var copy = (T)source.Clone(true, true);
			// The copy's filename comes from its own keys once it is stored.
			copy.Filename = null!;
			copy.BarcodeId = 0;
			copy.DisplayOrder = 0;
			copy.Parent = destination;
			copy.GetAttributes().SharedTreatments = null;
			copy.GetAttributes().SharedClips = null;

			await repo.Insert(ReadOnlyArray.AsReadOnlyArrayOf<IRecord>(copy));
			if (copy is IHasLimit { Limit: { } limit })
				await repo.Insert(ReadOnlyArray.AsReadOnlyArrayOf<IRecord>(limit));

			if (source.TryFindExistingMediaPath(out var sourcePath, DataContext) &&
				DataContext.GetAbsoluteFilePath(copy as IRecordWithFile) is { } copyPath)
			{
				FileManager.EnsureFolder(Path.GetDirectoryName(copyPath));
				await FileManager.CopyFile(sourcePath!, copyPath);
			}

			var siblings = destination.Children!;
			siblings.InsertRange(index.Constrain(0, siblings.Count), ReadOnlyArray.AsReadOnlyArrayOf(copy));
			var reordered = siblings.ReassignDisplayOrder();

			await repo.Update(reordered.Append(copy).Distinct().ToReadOnly());
			await repo.UpdateChildCounts(ReadOnlyArray.AsReadOnlyArrayOf(destination.DatabaseId));
			return copy;
		}

		#endregion

		#region ID cache

		public void ClearIdCache()
		{
			lock (_idCacheLock)
				_idCache = null;
		}

		private async Task<IReadOnlyArray<string>> GetStoredIds(ICaseContext caseContext, CancellationToken token)
		{
			lock (_idCacheLock)
				if (_idCache is { } cached)
					return cached.AsReadOnlyArray();

			using (var repo = await caseContext.Repository.OpenRead(token))
				return await GetStoredIds(repo, token);
		}

		/// <summary>
		/// The IDs of the stored media, read once and kept until cleared.
		/// </summary>
		private async Task<IReadOnlyArray<string>> GetStoredIds(IRepositoryReadContext repo, CancellationToken token)
		{
			lock (_idCacheLock)
				if (_idCache is { } cached)
					return cached.AsReadOnlyArray();

			var ids = (await repo.SelectRootMediaIdsByPrimaryKey(token)).Values.WhereNotNull().ToList();
			lock (_idCacheLock)
				_idCache = ids;
			return ids.AsReadOnlyArray();
		}

		#endregion

		private IDataContext DataContext { get; }
		private IMediaContext MediaContext => _mediaContext.Value;
		private IFileManager FileManager => OblaRoContext.FileManager;
		private RegistrationSettings Settings => OblaRoContext.AppSettings.MediaRegistration;

		private char? GetDelimiter()
		{
			var text = Settings.DelimiterText;
			return string.IsNullOrEmpty(text) ? null : text[0];
		}
	}
}
