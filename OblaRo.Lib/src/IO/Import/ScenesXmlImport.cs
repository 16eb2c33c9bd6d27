/*
 * Imports a parsed script export in a fixed order: depositions, then the first script's
 * highlighters, clip records and clip treatments, designation records and their treatments, and
 * finally the scenes and the script record itself. A shared list of media keys is passed from step
 * to step, so each step can find records that earlier steps created. Clip and designation records
 * rewrite the media IDs in the scene, treatment and clip DTOs to point at the stored records.
 * Scene creation depends on this. TotalCount and RemainingCount track progress across the steps.
 * Failures are mostly recorded as import exceptions on the status instead of being thrown to the
 * caller.
 */
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Comparers;
using OblaRo.Data;
using OblaRo.Dto;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Threading;
using OblaRo.Utils;

namespace OblaRo.IO.Import
{
	public class ScenesXmlImport<TScript, TScene> : XmlImport<TScript>
		where TScript : ScriptBase<TScript, TScene>
		where TScene : class, ISceneRecord
	{
		public ScenesXmlImport(string path, IImportContext importContext)
			: this(path, default(TScript), null, importContext)
		{
		}

		public ScenesXmlImport(string path, TScript parent, IImportContext importContext)
			: this(path, parent, null, importContext)
		{
		}

		/// <summary>
		/// A null notebook means the imported script is not added to any notebook.
		/// </summary>
		public ScenesXmlImport(string path, TScript parent, Notebook addToNotebook, IImportContext importContext)
			: base(path, parent, importContext)
		{
			AddToNotebook = addToNotebook;
		}

		/// <summary>
		/// If TryLoad fails, this returns without reporting anything. Any other exception,
		/// including a cancel from the highlighter or ID prompts, is caught here and added to the
		/// status.
		/// </summary>
		public override async Task Import(IExecutionStatus status)
		{
			status.PercentComplete = 0.0f;
			status.Message = Filename;

			try
			{
				// parse
				if (!TryLoad(out ScriptExportDto dto))
					return;

				// totaled up, so ok if clip isn't imported due to unsupported subject type etc.
				TotalCount = (dto.Depositions?.Length ?? 0) + (dto.Scripts?.FirstOrDefault()?.Treatments?.Length ?? 0) + (dto.Scripts?.FirstOrDefault()?.ClipRecords?.Length ?? 0);
				RemainingCount = TotalCount;

				// Deposition keys go in first, so that segment, parent and link lookups in the
				// script step can resolve records created or matched here.
				var mediaKeys = new List<MediaDatabaseKey>();

				// import Depositions and Scripts
				mediaKeys.AddRange(await ImportDepositions(dto.Depositions, status.ToRange(0.3f)));

				var scripts = await ImportScripts(dto.Scripts, mediaKeys, status.ToRange(0.7f));

				// Notebook entries are written only when a script record was actually created.
				if (AddToNotebook != null && scripts.Count > 0)
				{
					await ImportContext.Repository.Write(
						w => w.InsertNotebooks(scripts, AddToNotebook)
					);
				}
			}
			catch (Exception ex)
			{
				status.Exceptions.AddImportExceptions(ex, this);
			}
		}

		/// <summary>
		/// Scenes with no treatment for their clip are imported directly through ImportClipRecords.
		/// Clip treatments then go through TreatmentMediaImport, and both results are combined.
		/// </summary>
		private async Task<IMediaImportResult> ImportClipsAndTreatments(ClipRecordDto[] clipDtos, SceneTreatmentDto[] treatmentDtos, SceneDto[] sceneDtos, IExecutionStatus status)
		{
			var result = MediaImportResult.Empty;

			// Because && binds tighter than ||, this returns when there are no scenes, or when
			// both the treatments and the clip records are missing.
			if (sceneDtos == null || treatmentDtos == null && clipDtos == null)
				return result;

			var clipsWithoutTreatments = new List<SceneDto>();
			var clipScenes = sceneDtos.Where(d => d.AttachmentType == MediaType.Clip.ToString()).ToList();
			if (clipDtos != null)
			{
				foreach (var scene in clipScenes)
				{
					var treatmentDto = treatmentDtos?.FirstOrDefault(d => d.MediaId == scene.AttachmentMediaId);

					if (treatmentDto == null)
					{
						// this scene doesn't have a treatment, so there may be multiple scenes referencing this clip
						// add all clip indices to list, so that we can map all of the scene ids to the new imported records
						if (int.TryParse(scene.Index, out int index) && index >= 0 && index < clipDtos.Length)
						{
							clipsWithoutTreatments.Add(scene);
						}
					}
				}

				if (clipsWithoutTreatments.Count > 0)
				{
					var mediaKeys = new List<MediaDatabaseKey>();
					// A new empty key list is passed here, so keys added inside this call stay
					// local and do not reach the caller's list.
					result = await ImportClipRecords(clipDtos, treatmentDtos, clipsWithoutTreatments.ToArray(), mediaKeys, status);
				}
			}

			// The whole clip step counts as one unit of progress here, on top of the per-scene
			// decrements inside ImportClipRecords.
			RemainingCount--;

			if (treatmentDtos != null)
			{
				try
				{
					// TreatmentMediaImport will insert the clip record and media keys into the db, we don't need to worry about it here.
					var treatments = treatmentDtos
						.Select(d => d.Treatment)
						// only clips at this point, designations are handled separately
						.Where(d => d != null && d.MediaType.TryGetValue(out var mediaType) && mediaType != MediaType.Designation)
						.WhereNotNull()
						.ToReadOnly();

					var import = new TreatmentMediaImport(treatments, this);
					await import.Import(status);

					result = import.Concat(result);
				}
				catch (Exception ex)
				{
					status.Exceptions.AddImportExceptions(ex, this);
				}
			}

			return result;
		}

		/// <summary>
		/// For each clip or designation scene, this finds the parent segment, either reuses an
		/// existing clip with the same time range or builds a new child record, and writes all new
		/// records in one transaction. It then rewrites the DTO media IDs to the stored records and
		/// appends the new keys to the caller's mediaKeys list.
		/// </summary>
		private async Task<IMediaImportResult> ImportClipRecords(
			ClipRecordDto[] clipDtos,
			SceneTreatmentDto[] treatmentDtos,
			SceneDto[] sceneDtos,
			List<MediaDatabaseKey> mediaKeys,
			IExecutionStatus status)
		{
			if (clipDtos == null || sceneDtos == null)
				return MediaImportResult.Empty;

			var clipRecords = new List<IClipRecord>();
			var limits = new List<ILimit>();
			var links = new List<Link>();
			var segments = new List<ISegmentRecord>();

			// This is a list of pairs rather than a dictionary, so one existing clip can be paired
			// with several scenes.
			var sceneDtosByClipRecord = new List<KeyValuePair<IClipRecord, SceneDto>>();

			foreach (var sceneDto in sceneDtos)
			{
				if (sceneDto.AttachmentType != MediaType.Clip.ToString() && sceneDto.AttachmentType != MediaType.Designation.ToString())
					continue;

				// Create new clip record
				ISegmentRecord segment = null;
				IClipRecord clipRecord = null;
				try
				{
					// The scene's Index must parse and point at a non-null clip DTO. Otherwise the
					// scene is reported and skipped.
					if (!int.TryParse(sceneDto.Index, out int index) || index < 0 || index >= clipDtos.Length || clipDtos[index] == null)
					{
						status.Exceptions.Add(new ImportException("Invalid scene media index for imported clip record: '" + sceneDto.Index + "'.", this));
						continue;
					}

					var clipDto = clipDtos[index];

					// This parse ignores case. The check above has already limited the type to
					// Clip or Designation.
					MediaType clipMediaType = (MediaType)Enum.Parse(typeof(MediaType), sceneDto.AttachmentType, true);

					{
						var segmentMediaType = clipMediaType.GetParentMediaType();
						var l1MediaType = clipMediaType.GetParentMediaType();

						if (!MediaId.TryParse(sceneDto.AttachmentMediaId, out MediaId clipRecordMediaId))
						{
							status.Exceptions.Add(new ImportException("Invalid scene media ID (" + sceneDto.Index + ").", this));
							continue;
						}

						status.PercentComplete = PercentComplete;
						status.Message = clipRecordMediaId.ToString();

						// The segment's media ID is derived from the clip's ID. If the result does
						// not parse, the scene is skipped.
						string segmentMediaId = BarcodeHelper.ReduceBarcode(clipRecordMediaId.ToString(), 2, 1);

						if (!MediaId.TryParse(segmentMediaId, out MediaId segmentMediaIdObj))
						{
							status.Exceptions.Add(new ImportException("Invalid segment media ID: '" + segmentMediaId + "'.", this));
							continue;
						}

						// The segment's L2 barcode is used below to pick the matching segment
						// child and to prefer a matching existing clip.
						int videoId = segmentMediaIdObj.L2BarcodeId;

						// find segment
						int matchSegmentAutoId = mediaKeys.Find(k => segmentMediaIdObj == k.MediaId).AutoId;

						if (matchSegmentAutoId > 0)
						{
							segment = segments.FirstOrDefault(s => s.AutoId == matchSegmentAutoId);
						}

						using (var roRepo = await ImportContext.Repository.OpenRead())
						{
							if (segment == null)
							{
								// The parent record is looked up by primary key when mediaKeys
								// knows its AutoId. Otherwise, or if that finds nothing, it is
								// looked up by L1 barcode.
								MediaId l1Id = clipRecordMediaId.Reduce(1);
								IAudiovisualRecord av = null;

								int l1AutoId = mediaKeys.Find(k => l1Id == k.MediaId).AutoId;

								if (l1AutoId > 0)
								{
									var filter = new RecordFilterList(
										new MediaTypeInFilter(l1MediaType),
										new PrimaryKeyFilter(l1AutoId)
									);

									var avs = await roRepo.Select<IL1Media>(new RecordRange(filter, 1));
									av = avs.FirstOrDefault() as IAudiovisualRecord;
								}

								if (av == null)
								{
									var l1Filter = new L1BarcodeFilter(l1Id);
									var avs = await roRepo.Select<IL1Media>(new RecordRange(l1Filter, 1));
									av = avs.FirstOrDefault() as IAudiovisualRecord;
								}

								if (av != null)
								{
									await av.LoadChildren(roRepo);

									// Deposition segments match on their limit's SegmentBarcodeId.
									// Audiovisual segments match on their own BarcodeId.
									if (av is Deposition)
										segment = av.Children.OfType<ISegmentRecord>().FirstOrDefault(c => c.Limit != null && c.Limit.SegmentBarcodeId == videoId);
									else if (av is Audiovisual)
										segment = av.Children.OfType<ISegmentRecord>().FirstOrDefault(c => c.BarcodeId == videoId);

									if (segment != null)
									{
										await segment.LoadChildren(roRepo);
										// The segment is cached and its key recorded for later
										// scenes. The segments list is also updated in the final
										// transaction.
										segments.Add(segment);
										mediaKeys.Add(new MediaDatabaseKey(segment.DatabaseId, segmentMediaIdObj));
									}
								}
							}

							if (segment == null)
							{
								status.Exceptions.Add(new ImportException($"Unable to locate segment for clip: '{clipRecordMediaId}'", this));
								continue;
							}

							// Only clips can reuse an existing record. Designations always get a
							// new child.
							if (clipMediaType == MediaType.Clip)
							{
								await segment.LoadChildren(roRepo);

								var range = new TimeRange(TimeSpan.FromSeconds(clipDto.StartTime), TimeSpan.FromSeconds(clipDto.StopTime));
								// Existing clips match when their time range is equivalent to the
								// DTO's start and stop seconds within Tolerance.Offset(0.01f). A
								// clip with the same L2 barcode wins over other matches.
								var existingClips = segment.Children
									.ReadOnly
									.Cast<Clip>()
									.Where(c => c.TimeRange.IsEquivalent(range, Tolerance.Offset(0.01f)))
									.ToList();

								var existingClip = existingClips.Where(c => c.BarcodeId == videoId).FirstOrDefault()
									?? existingClips.FirstOrDefault();

								if (existingClip != null)
								{
									// The reused clip is not inserted again. The scene is only
									// pointed at it and paired for the ID remapping below.
									sceneDto.AttachmentMediaId = existingClip.MediaId.ToString();
									sceneDtosByClipRecord.Add(new KeyValuePair<IClipRecord, SceneDto>(existingClip, sceneDto));
									continue;
								}
							}

						}

						clipRecord = (IClipRecord)(object)segment.CreateChild();
						clipDto.CopyTo(clipRecord, false);

						clipRecord.L2Id = segment.AutoId;
						clipRecord.Parent = segment;

						// When the DTO supplies no limit, a limit is built that spans the segment
						// from zero to its Duration, using the segment's barcode.
						if (clipRecord.Limit == null)
						{
							var limit = clipRecord.CreateLimit();
							limit.SegmentBarcodeId = segment.Limit.SegmentBarcodeId;
							limit.StartTime = TimeSpan.Zero;
							limit.StopTime = segment.Duration;
						}

						if (clipRecord is Designation da)
							da.SetMaxLineTime();

						segment.Children.Add(clipRecord);

						sceneDtosByClipRecord.Add(new KeyValuePair<IClipRecord, SceneDto>(clipRecord, sceneDto));

						if (clipRecord is Designation)
						{
							// Links resolve against mediaKeys. ImportScripts passes its list here
							// after adding the clip keys, so designation links can point at clips
							// imported earlier.
							var clipLinks = await CreateLinks(clipDto.Links, mediaKeys.AsReadOnlyArray(), status);

							// make sure we set the order so that the generated collection has them in the correct order, 
							// and reassign the indexes, which helps to make sure the indexed list maps correctly
							if (clipLinks.Count > 0)
							{
								clipRecord.Children.SetItems(clipLinks);
								clipRecord.Children.ReassignDisplayOrder();
							}

							links.AddRange(clipLinks);
						}

						limits.Add(clipRecord.Limit);


						clipRecords.Add(clipRecord);
					}
				}
				catch (Exception ex)
				{
					// The half-built child is taken off the segment, so the later segment update
					// does not carry it.
					if (clipRecord != null)
						segment?.Children?.Remove(clipRecord);

					status.Exceptions.AddImportExceptions(ex, this);
				}
				finally
				{
					// This runs for every scene, including those skipped by continue inside the
					// try, so each scene reduces RemainingCount by exactly one.
					RemainingCount--;
				}
			}

			// Clip records, limits and links are inserted, then segments updated, all before a
			// single commit.
			using (var repo = await ImportContext.Repository.OpenReadWrite())
			{
				await repo.Insert(clipRecords.AsReadOnlyArray());
				await repo.Insert(limits.AsReadOnlyArray());
				await repo.Insert(links.AsReadOnlyArray());

				await repo.Update(segments.AsReadOnlyArray());

				await repo.CommitChanges();
			}

			var newClipKeys = clipRecords.Select(d => new MediaDatabaseKey(d)).ToReadOnly();

			// Each scene now points at its record's MediaId. Treatments that referenced the
			// scene's old ID, and the clip DTO at the scene's index, take the same ID.
			// TreatmentMediaImport runs after this call and therefore sees the remapped IDs.
			foreach (var kvp in sceneDtosByClipRecord)
			{
				var originalSceneAttachmentMediaId = kvp.Value.AttachmentMediaId;
				kvp.Value.AttachmentMediaId = kvp.Key.MediaId.ToString();
				MediaId cliprefId = kvp.Key.MediaId;

				if (treatmentDtos != null)
				{
					foreach (var treatmentDto in treatmentDtos.Where(t => t.MediaId == originalSceneAttachmentMediaId))
					{
						treatmentDto.MediaId = cliprefId.ToString();
						if (treatmentDto.Treatment != null)
						{
							treatmentDto.Treatment.MediaId = cliprefId.ToString();
						}
					}
				}

				// Every paired scene passed the index check at the top of the loop, so the index
				// is within clipDtos here.
				if (int.TryParse(kvp.Value.Index, out int index))
				{
					var clipDto = clipDtos[index];
					if (clipDto != null)
					{
						clipDto.MediaId = cliprefId.ToString();
					}
				}
			}

			// This extends the caller's list. In ImportScripts, that list is the one later handed
			// to CreateScenes.
			mediaKeys.AddRange(newClipKeys);

			await ImportContext.Repository.Read(r => r.LoadAssociatedRecords(links));

			foreach (var kvp in sceneDtosByClipRecord)
			{
				kvp.Value.AttachmentMediaId = kvp.Key.MediaId.ToString();
			}

			return new MediaImportResult
			{
				ImportedMedia = clipRecords.AsReadOnlyArray(),
				ImportedMediaKeys = newClipKeys
			};
		}

		/// <summary>
		/// Finds highlighter IDs that clip records use but the toolkit lacks, and builds a record
		/// for each. Names and other values come from the DTO when present, with defaults and a
		/// random colour otherwise. If the user declines the confirmation, this throws and the
		/// whole import stops.
		/// </summary>
		private async Task ImportHighlighters(ScriptDto scriptDto, IExecutionStatus status)
		{
			status.ThrowIfCancellationRequested();

			var highlighters = ImportContext.TranscriptToolkit.Highlighters;
			var existingHighlighterIds = highlighters.Select(h => h.Id).ToList();

			// Highlighter IDs of zero or less are treated as no highlighter.
			var clipRecords = scriptDto.ClipRecords?.Select(r => r.HighlighterId).Where(i => i > 0).ToList() ?? new List<int>();

			// Except also removes duplicates. For example, existing {1,2} and referenced {2,5,5,3}
			// give the missing list {3,5}.
			var missingHighlighterIds = clipRecords.Except(existingHighlighterIds).OrderBy(i => i).ToList();

			if (missingHighlighterIds.Count == 0)
				return; // no missing highlighter IDs

			var highlightersToSave = scriptDto.Highlighters?.Where(h => h.Id.TryGetValue(out int i) && missingHighlighterIds.Contains(i)).ToList() ?? new List<DesignationHighlighterDto>();
			var namedHighlighterIds = highlightersToSave.Select(h => { h.Id.TryGetValue(out int i); return i; }).ToList();

			var nameLessHighlighterIds = missingHighlighterIds.Except(namedHighlighterIds).ToList();

			var newHighlighters = new List<Highlighter>();
			// An empty highlighter collection counts as display order 0. New highlighters are numbered
			// after the current highest display order.
			int displayOrder = highlighters.Select(h => h.DisplayOrder).DefaultIfEmpty().Max() + 1;
			// For example, if the highest existing display order is 4, the two new highlighters
			// get 5 and 6, in ascending ID order.
			foreach (var missingHighlighterId in missingHighlighterIds)
			{
				var newHighlighter = ImportContext.Repository.CreateRecord<Highlighter>();
				newHighlighter.Id = missingHighlighterId;
				newHighlighter.Description = newHighlighter.GetDefaultDescription();
				newHighlighter.Color = ImportContext.TranscriptToolkit.GetRandomHighlighterColor();
				newHighlighter.DisplayOrder = displayOrder;
				displayOrder++;

				if (namedHighlighterIds.Contains(missingHighlighterId))
				{
					var info = scriptDto.Highlighters?.FirstOrDefault(d => d.Id.TryGetValue(out int i) && i == missingHighlighterId);
					if (info != null)
					{
						// This copy runs after the defaults are set, so values from the DTO
						// override them.
						info.CopyTo(newHighlighter);
					}
				}

				newHighlighters.Add(newHighlighter);
			}

			var dialog = ImportContext.TranscriptToolkit.CreateConfirmAddHighlightersDialog();
			dialog.Highlighters = newHighlighters.AsReadOnlyArray();
			if (await dialog.ShowDialog() != DialogResult.Yes)
			{
				throw new OperationCanceledException();
			}

			// update the SQL database
			using (var repo = await ImportContext.Repository.OpenReadWrite())
			{
				await repo.Save(newHighlighters);
				await repo.CommitChanges();
			}
		}

		/// <summary>
		/// Only the first script DTO is imported. Highlighters are confirmed first, so declining
		/// stops the import before any clip records are written.
		/// </summary>
		private async Task<IReadOnlyArray<IScriptRecord>> ImportScripts(ScriptDto[] dtoScripts, List<MediaDatabaseKey> mediaKeys, IExecutionStatus status)
		{
			var scriptDto = dtoScripts?.FirstOrDefault();

			if (scriptDto == null)
				return ReadOnlyArray<IScriptRecord>.Empty;

			await ImportHighlighters(scriptDto, status);

			var scenesDtos = scriptDto.Scenes.Where(c => c.AttachmentType != MediaType.Designation.ToString()).ToArray();
			var designationSceneDtos = scriptDto.Scenes.Where(c => c.AttachmentType == MediaType.Designation.ToString()).ToArray();

			// Non-designation scenes run first, and their keys join mediaKeys before designation
			// records and their links are built.
			var clipResult = await ImportClipsAndTreatments(scriptDto.ClipRecords, scriptDto.Treatments, scenesDtos, status);

			mediaKeys.AddRange(clipResult.ImportedMediaKeys);

			var designationResult = await ImportClipRecords(scriptDto.ClipRecords, scriptDto.Treatments, designationSceneDtos, mediaKeys, status);

			var designationsLookup = scriptDto.Treatments?
				.Select(d => d.Treatment)
				.Where(t => t != null && t.MediaType.TryGetValue(out var mediaType) && mediaType == MediaType.Designation)
				.ToReadOnly() ?? ReadOnlyArray<TreatmentDto>.Empty;

			// Each designation treatment is saved as XML at its designation record's file path.
			// Records are matched through the media IDs that ImportClipRecords rewrote.
			foreach (var treatment in designationsLookup)
			{
				if (!MediaId.TryParse(treatment?.MediaId, out var daMediaId))
					continue;

				var key = designationResult.ImportedMediaKeys.FirstOrDefault(m => m.MediaId == daMediaId);
				if (key.IsEmpty)
					continue;

				var daMedia = designationResult.ImportedMedia.FirstOrDefault(m => m.DatabaseId == key.DatabaseId) as Designation;
				if (!(daMedia is Designation))
					continue;

				var filepath = daMedia.GetAbsoluteFilePath();
				XmlUtil.Save(treatment, filepath, ImportContext.FileManager);
			}

			var script = ImportContext.Repository.CreateRecord<TScript>();

			script.Name = scriptDto.Name!;
			script.Id = scriptDto.MediaId!;

			// designation scenes will have a mediaId, but the actual designation may not have been found
			var scenes = await CreateScenes(scriptDto.Scenes, mediaKeys.AsReadOnlyArray(), status);

			var importedScripts = new List<IL1Media>();

			// With no resolvable scenes, the new script record is never saved and nothing is
			// returned.
			if (scenes.Count == 0)
			{
				status.PercentComplete = 1.0f;
				return ReadOnlyArray<IScriptRecord>.Empty;
			}

			// ConfirmId can change script.Id, which is why the ID is read only after this call.
			var result = await ImportContext.ConfirmId(script);

			if (result.HasFlag(IdImportStatus.Flag_DoNotImport))
			{
				// canceled
				throw new OperationCanceledException("Import cancelled."); // we don't have a better exception type for this right now
			}

			var id = script.Id;

			// just set the items and indexes
			script.Children.SetItems(scenes);
			script.Children.ReassignDisplayOrder();

			// When the original ID is kept, existing records with that ID are either renamed to
			// the first free "<id>_backup" ID and queued for update, or deleted without a prompt.
			if (result.HasFlag(IdImportStatus.Flag_UsingOriginalId))
			{
				// clear any existing records because the user wants us to use the IDs imported from these scripts
				var existingScripts = await ImportContext.Repository.Read(r => r.FindByMediaId(id, null, status.CancellationToken));
				var toDelete = existingScripts.ToReadOnlyWhereOfType<IL1Media>();

				if (result.HasFlag(IdImportStatus.Flag_CreateBackup))
				{
					using (var repo = await ImportContext.Repository.OpenRead())
					{
						foreach (var media in toDelete)
						{
							media.Id = await BarcodeHelper.GetFirstAvailableId($"{media.Id}_backup", repo, false);
							importedScripts.Add(media);
						}
					}
				}
				else
				{
					if (toDelete.Count > 0)
					{
						var request = new DeleteRecordsCommandParameter { Records = toDelete, SuppressConfirmationPrompt = true };
						await ImportContext.CommandManager.Commands.DeleteRecords.Execute(request);
					}
				}
			}

			// Renamed backups, the script and its scenes are written in one transaction.
			using (var repo = await ImportContext.Repository.OpenReadWrite())
			{
				await repo.Update(importedScripts.AsReadOnlyArray());
				await repo.Save(script);

				await repo.Insert(scenes);

				await repo.CommitChanges();
			}

			// so its record is populated
			await ImportContext.Repository.Read(r => r.LoadAssociatedRecords(scenes));
			status.PercentComplete = 1.0f;

			return script.AsReadOnlyArrayOf<TScript>();
		}

		/// <summary>
		/// The shared context's conflict mode is set before the deposition import runs and is left
		/// set afterwards.
		/// </summary>
		private async Task<IReadOnlyArray<MediaDatabaseKey>> ImportDepositions(DepositionDto[] dtoDepos, IExecutionStatus status)
		{
			if (dtoDepos == null || dtoDepos.Length == 0)
				return ReadOnlyArray<MediaDatabaseKey>.Empty;

			ImportContext.IdConflictHandlingMode = IdImportStatus.DoNotImport_MatchesExisting;

			var mediaImport = new DepositionMediaImport(dtoDepos.AsReadOnlyArray(), this);
			await mediaImport.Import(status);
			return mediaImport.ImportedMediaKeys;
		}

		/// <summary>
		/// All distinct attachment IDs are resolved in one FindMediaKeys call. Scenes whose ID does
		/// not resolve are reported and skipped.
		/// </summary>
		private async Task<IReadOnlyArray<TScene>> CreateScenes(SceneDto[] dtos, IReadOnlyArray<MediaDatabaseKey> mediaKeys, IExecutionStatus status)
		{
			if (dtos == null || dtos.Length == 0)
				return ReadOnlyArray<TScene>.Empty;

			var scenes = new List<TScene>();

			try
			{
				var keysToFind = dtos.Select(d => MediaId.TryParse(d.AttachmentMediaId, out MediaId i) ? i : default(MediaId?))
					.WhereHasValue()
					.Distinct(MediaIdComparer.Default)
					.ToReadOnly();

				var mediaKeysByScene = await ImportContext.Repository.Read(r => r.FindMediaKeys(keysToFind, mediaKeys));

				foreach (var dto in dtos)
				{
					var daMedia = MediaId.TryParse(dto.AttachmentMediaId, out MediaId daMediaId) ? mediaKeysByScene.Find(daMediaId) : default(MediaDatabaseKey);

					if (daMedia.IsEmpty)
					{
						status.Exceptions.Add(new ImportException("No media found for scene: '" + dto.AttachmentMediaId + "'", this));
						continue;
					}

					var scene = ImportContext.Repository.CreateRecord<TScene>();

					scene.BarcodeId = dto.BarcodeId;
					scene.WaitSeconds = dto.WaitSeconds;

					var sceneMediaType = (MediaType)Enum.Parse(typeof(MediaType), dto.AttachmentType, true);

					// A designation scene record accepts only designation media.
					if (sceneMediaType != MediaType.Designation && scene is DesignationScene)
					{
						status.Exceptions.Add(new ImportException("Can't import non-designation media: '" + dto.AttachmentMediaId + "'", this));
						continue;
					}

					var attributes = scene.GetAttributes();

					// The flag is true only when the lowercased text equals true.ToYesNo().
					// Designation scenes store the inverse.
					attributes.IsAutoAdvance = (dto.AutoAdvance?.ToLower() == true.ToYesNo());

					if (scene is DesignationScene)
						attributes.IsAutoAdvance = !attributes.IsAutoAdvance;

					// The source is the resolved database ID, not the media ID from the file.
					scene.SourceId = daMedia.DatabaseId.ToString();
					scene.SourceType = sceneMediaType;

					scenes.Add(scene);
				}
			}
			catch (Exception ex)
			{
				// An exception stops the loop, but scenes built before it are still returned.
				status.Exceptions.AddImportExceptions(ex, this);
			}

			return scenes.AsReadOnlyArray();
		}

		/// <summary>
		/// Hidden links skip the media lookup and get no source. Links that are not hidden but do
		/// not resolve are reported and dropped.
		/// </summary>
		private async Task<IReadOnlyArray<Link>> CreateLinks(LinkDto[] dtos, IReadOnlyArray<MediaDatabaseKey> mediaKeys, IExecutionStatus status)
		{
			if (dtos == null || dtos.Length == 0)
				return ReadOnlyArray<Link>.Empty;

			var links = new List<Link>();

			try
			{
				var keysToFind = dtos
					.Where(d => d.HideLink != true.ToYesNo())
					.Select(d => MediaId.TryParse(d.AttachmentMediaId, out MediaId i) ? i : default(MediaId?))
					.WhereHasValue()
					.Distinct(MediaIdComparer.Default)
					.ToReadOnly();

				var mediaKeysByLink = await ImportContext.Repository.Read(r => r.FindMediaKeys(keysToFind, mediaKeys));

				// The counter advances only for links that are created, so numbering has no gaps.
				// For example, with three DTOs where the second is dropped, the links get IDs 1
				// and 2.
				int id = 1;
				foreach (var dto in dtos)
				{
					var hideLink = dto.HideLink?.ToLower() == true.ToYesNo();

					var daMedia = hideLink || !MediaId.TryParse(dto.AttachmentMediaId, out MediaId daMediaId) ? default(MediaDatabaseKey) : mediaKeysByLink.Find(daMediaId);

					if (!hideLink && daMedia.IsEmpty)
					{
						status.Exceptions.Add(new ImportException("No media found for link: '" + dto.AttachmentMediaId + "'", this));
						continue;
					}

					var link = ImportContext.Repository.CreateRecord<Link>();

					link.BarcodeId = id;
					link.DisplayOrder = id;
					link.Line = dto.Line;
					link.Page = dto.Page;
					link.PgLn = dto.PgLn;
					link.Start = dto.VideoTime;

					id++;

					if (!hideLink)
					{
						link.SourceId = daMedia.DatabaseId.ToString();
						// Unlike the scene parse, this parse is case-sensitive.
						link.SourceType = (MediaType)Enum.Parse(typeof(MediaType), dto.AttachmentType);
					}

					var attributes = link.GetAttributes();

					attributes.IsSplitScreen = (dto.SplitScreen?.ToLower() == true.ToYesNo());
					attributes.HideVideo = (dto.HideVideo?.ToLower() == true.ToYesNo());
					attributes.HideText = (dto.HideText?.ToLower() == true.ToYesNo());
					attributes.Unlink = hideLink;
					attributes.IsTuned = (dto.IsTuned?.ToLower() == true.ToYesNo());

					links.Add(link);
				}
			}
			catch (Exception ex)
			{
				status.Exceptions.AddImportExceptions(ex, this);
			}

			return links.AsReadOnlyArray();
		}

		private Notebook AddToNotebook { get; }
		private int TotalCount { get; set; }
		private int RemainingCount { get; set; }

		/// <summary>
		/// For example, a total of 10 with 4 remaining gives 0.6. The result is clamped to the
		/// range 0 to 1.
		/// </summary>
		private float PercentComplete => ((float)(TotalCount - RemainingCount) / TotalCount).Constrain(0f, 1f);
	}
}
