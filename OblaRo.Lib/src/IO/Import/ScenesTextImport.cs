/*
 * Imports scenes from tagged text lines: a line holding a media barcode is resolved to an existing
 * media record, and a line holding a page-and-line range becomes new designations on the current
 * deposition. Resolved media and new designations collect in SceneMedia in line order and are
 * returned from GetImportedRecords. When a media ID's changes are committed, the script ID and
 * optional name are split out of that media ID and confirmed through the import context. If the
 * original ID is kept, existing scripts with that ID are renamed with a _backup or _previous
 * suffix, and their scenes are matched against the new ones to carry over attributes, wait times,
 * tuned times and child links. Scripts renamed _previous are deleted after the commit, and at the
 * end all imported scripts can be added to a notebook.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Comparers;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Threading;
using OblaRo.Services;
using OblaRo.Transcripts;
using IRepositoryReadContext = OblaRo.Services.IRepositoryReadContext;

namespace OblaRo.IO.Import
{
	public class ScenesTextImport<TScript, TScene> : TaggedTextImport<TScript, TScene>
		where TScript : ScriptBase<TScript, TScene>
		where TScene : class, ISceneRecord
	{
		public ScenesTextImport(string path, IImportContext importContext) : this(path, null, null, importContext)
		{ }
		public ScenesTextImport(string path, TScript parent, IImportContext importContext) : this(path, parent, null, importContext)
		{ }
		public ScenesTextImport(string path, TScript parent, Notebook addToNotebook, IImportContext importContext) : base(path, parent, importContext)
		{ AddToNotebook = addToNotebook; }

		protected override async Task OnComplete(IExecutionStatus status)
		{
			await base.OnComplete(status);

			// Runs only once the base completion is done, and only when a target notebook was
			// given and at least one script was imported; all imported scripts are inserted in one
			// call and committed on a separate read-write context.
			if (AddToNotebook != null && Imported.Count > 0)
			{
				var roImported = ReadOnlyArray.AsReadOnlyArray(Imported);
				Task addToNotebook(IRepositoryReadWriteContext repo)
				{ return repo.InsertNotebooks(roImported, AddToNotebook); }
				using (var repo = await ImportContext.Repository.OpenReadWrite(CancellationToken.None))
				{
					await addToNotebook(repo);
					await repo.CommitChanges();
				}
			}
		}

		protected override async Task OnMediaIdChanging(IExecutionStatus status)
		{
			await base.OnMediaIdChanging(status);
			// Pending scenes of the previous media ID are committed before the ID switches, so
			// SceneMedia and CreatedDesignations hold only that ID's records when they are saved.
			await CommitChanges(status);
		}

		protected override async Task OnMediaIdChanged(IExecutionStatus status)
		{
			// Cleared so a new media ID does not inherit the previous script's resolved ID and
			// name.
			CurrentUniqueParentId = null;
			CurrentUniqueParentName = null;
			await base.OnMediaIdChanged(status);
		}

		protected override async Task<IReadOnlyArray<TaggedImportLine>> OnLinesLoaded(IReadOnlyArray<TaggedImportLine> lines, IExecutionStatus status)
		{
			lines = await base.OnLinesLoaded(lines, status);

			// Media is prefetched only for MediaScript imports; for other script types AllMedia
			// stays null, so any barcode line in ImportLine ends in a "Media not found" error.
			if (typeof(TScript) == typeof(MediaScript))
			{
				var mediaIds = new List<MediaId>();

				foreach (var line in lines)
				{
					var text = line.Text?.Trim();
					if (BarcodeHelper.IsValidBarcode(text, 1, 4) &&
						MediaId.TryParse(text, out var mediaId))
					{ mediaIds.Add(mediaId); }
				}

				// All barcodes are fetched in one lookup. If no line holds a media ID, AllMedia
				// keeps whatever it held before.
				if (mediaIds.Count > 0)
				{
					using (var repo = await ImportContext.Repository.OpenRead())
					{
						var foundMedia = await repo.FindByMediaId(mediaIds.AsReadOnlyArray(), token: status.CancellationToken);
						var mediaScripts = foundMedia.OfType<IL1Media>().ToReadOnly();
						// Children are loaded so that ImportLine can use an L1 media's first child
						// media record in its place.
						if (mediaScripts.Count > 0) { await repo.LoadChildren(mediaScripts, status.CancellationToken); }

						AllMedia = foundMedia;
					}
				}
			}

			return lines;
		}

		protected override Task ImportLine(TaggedImportLine line, IExecutionStatus status)
		{
			return TaskHelper.InvokeAndReturnAsTask(() =>
			{
				// A non-blank line that is not a barcode is read as a designation only if it
				// contains a digit; any other line is skipped without error.
				if (line.IsEmpty) { return; }

				var trimmed = line.Text?.Trim();
				if (!BarcodeHelper.IsValidBarcode(trimmed, 1, 4))
				{
					if (line.Text?.Any(char.IsDigit) == true)
					{ ImportDesignationLine(line, status.CancellationToken); }
				}
				else
				{
					if (!MediaId.TryParse(trimmed, out var mediaId))
					{ throw new TextImportException("Unable to parse media ID.", line.LineNumber, this); }

					// Barcodes are compared with BarcodeComparer rather than plain string
					// equality.
					var foundMedia = AllMedia?.FirstOrDefault(m => BarcodeComparer.Default.Equals(m.Barcode, trimmed));
					if (foundMedia is IL1Media mediaScript && mediaScript.Children.Count > 0)
					{ foundMedia = mediaScript.Children.OfType<IMediaRecord>().FirstOrDefault() ?? foundMedia; }

					if (foundMedia == null)
					{ throw new TextImportException($"Media not found: {trimmed}", line.LineNumber, this); }

					SceneMedia.Add(foundMedia);
				}
			});
		}

		/// <summary>
		/// Holds the enum's default value until FindUniqueIdAndName stores the confirmed status.
		/// </summary>
		private IdImportStatus IdImportStatus { get; set; }

		private IReadOnlyArray<IMediaRecord> AllMedia { get; set; } = null;

		/// <summary>
		/// Holds the records for the current media ID in line order; a single designation line can
		/// add several entries, one per video segment. It is cleared after each commit.
		/// </summary>
		private List<IMediaRecord> SceneMedia { get; } = new List<IMediaRecord>();

		private List<Designation> CreatedDesignations { get; } = new List<Designation>();

		protected void ImportDesignationLine(TaggedImportLine line, CancellationToken token)
		{
			token.ThrowIfCancellationRequested();

			if (!PageLineRange.TryParse(line.Text, out var pageLineRange))
			{ throw new TextImportException("Unknown start and/or stop page and line.", line.LineNumber, this); }

			// A designation line can only be imported while a transcript is current; otherwise it
			// raises an import error.
			var transcriptAvailable = CurrentDeposition ?? throw new TextImportException("No transcript specified.", line.LineNumber, this);
			if (!TryGetTranscriptLines(transcriptAvailable, pageLineRange, out var lines, out var transSegs))
			{ throw new TextImportException("Invalid start and/or stop page and line.", line.LineNumber, this); }

			foreach (var transSeg in transSegs)
			{
				// The range may span several video segments, so each segment is given its own
				// designation, bounded by the first and last selected lines that belong to that
				// segment's video.
				var videoStartLine = lines.FirstOrDefault(l => l.VideoId == transSeg.Limit.SegmentBarcodeId);
				var videoStopLine = lines.LastOrDefault(l => l.VideoId == transSeg.Limit.SegmentBarcodeId);
				if (videoStartLine == null || videoStopLine == null)
				{ throw new TextImportException("Unknown video segment.", line.LineNumber, this); }

				var firstIndex = lines.FindLineIndex(videoStartLine.PageLine);
				// Despite its name this is a count, not an index. For example, a start line at
				// index 10 and a stop line at index 14 give 14 - 10 + 1 = 5 lines.
				var lastIndex = lines.FindLineIndex(videoStopLine.PageLine) - firstIndex + 1;
				var maxLineTime = lines
					.Skip(firstIndex)
					.Take(lastIndex)
					.ToReadOnly()
					.Max(l => l.Duration);

				var startTime = videoStartLine.VideoRange.Begin;
				var stopTime = videoStopLine.VideoRange.End;
				if (transSeg.IsTranscriptSynced())
				{
					// The segment's time range is shifted by minus its begin so that it starts at
					// zero, and both times are clamped into it. For example, a range of 100 to 160
					// seconds becomes 0 to 60, so a stop time of 65 becomes 60.
					var timeRange = transSeg.TimeRange.Offset(transSeg.TimeRange.Begin.Negate());
					startTime = startTime.Constrain(timeRange);
					stopTime = stopTime.Constrain(timeRange);
				}
				var designation = ImportContext.Repository.CreateRecord<Designation>();
				designation.Parent = transSeg;

				var limit = designation.CreateLimit();
				limit.FirstPageLine = videoStartLine.PageLine;
				limit.LastPageLine = videoStopLine.PageLine;
				limit.StartTime = startTime;
				limit.StopTime = stopTime;
				limit.SegmentBarcodeId = videoStartLine.VideoId;
				// Falls back to highlighter ID 1 when no highlighter is current.
				limit.HighlighterId = CurrentHighlighter != null ? CurrentHighlighter.Id : 1;
				limit.MaxLineTime = maxLineTime.TotalSeconds;

				designation.Limit = limit;
				designation.SetDefaultName();

				SceneMedia.Add(designation);
				CreatedDesignations.Add(designation);
			}
		}

		private IReadOnlyArray<IL1Media> ReplacedMediaToDelete { get; set; } = null;

		private Notebook AddToNotebook { get; }

		private string CurrentUniqueParentId { get; set; }

		private string CurrentUniqueParentName { get; set; }

		private Dictionary<string, List<TScene>> ReplacedScenesByOriginalParentId { get; } = new Dictionary<string, List<TScene>>();

		/// <summary>
		/// Grows for the whole import and is not cleared between media IDs here; OnComplete and
		/// SaveChanges both work on the full list.
		/// </summary>
		public List<TScript> Imported { get; } = new List<TScript>();

		protected override TScene CreateChild(IMediaRecord attachment, TScript parent)
		{
			var child = base.CreateChild(attachment, parent);
			child.SetDefaults(ImportContext.FileManager.AppSettings);

			// Only scenes of a script that was replaced under the same ID as this parent are
			// candidates, so matching happens only when the original ID is kept.
			if (ReplacedScenesByOriginalParentId.TryGetValue(parent.Id, out var existingScenes))
			{
				var existingSceneToMatch = default(TScene);
				if (attachment is Designation designation)
				{
					// Candidates must belong to an equivalent deposition segment. An exact
					// page-line range match is preferred, and failing that the first scene sharing
					// either the first or the last page-line is taken.
					var scenesWithMatchingDepositions = existingScenes
						.Where(s => (s.Attachment as Designation)?.Parent?.IsEquivalent(designation.Parent) == true);
					var scenesWithMatchingPageLines = scenesWithMatchingDepositions.FirstOrDefault(s =>
						((Designation)s.Attachment).Limit?.PageLineRange == designation.Limit?.PageLineRange);
					if (scenesWithMatchingPageLines == null)
					{
						scenesWithMatchingPageLines = scenesWithMatchingDepositions.FirstOrDefault(s =>
							((Designation)s.Attachment).Limit?.FirstPgLn == designation.Limit?.FirstPgLn ||
							((Designation)s.Attachment).Limit?.LastPgLn == designation.Limit?.LastPgLn);
					}
					var scenesWithSimilarPageLines = scenesWithMatchingPageLines;
					if (scenesWithSimilarPageLines != null)
					{
						existingSceneToMatch = scenesWithSimilarPageLines;

						var oldDesignation = (Designation)scenesWithSimilarPageLines.Attachment;
						if (oldDesignation.Limit != null)
						{
							// Attributes are copied only on an exact range match. Begin and end
							// times, with their tuned flags, are kept separately for each endpoint
							// that still matches, so a scene that only changed its last line keeps
							// its tuned start.
							if (oldDesignation.Limit.PageLineRange == designation.Limit.PageLineRange)
							{
								oldDesignation.Attributes?.CopyTo(designation.GetAttributes(), true);
							}

							var oldTimeRange = oldDesignation.TimeRange;
							if (oldDesignation.Limit.FirstPgLn == designation.Limit.FirstPgLn)
							{ designation.Limit.SetBeginTime(oldTimeRange.Begin, oldDesignation.Limit.IsStartTuned); }
							if (oldDesignation.Limit.LastPgLn == designation.Limit.LastPgLn)
							{ designation.Limit.SetEndTime(oldTimeRange.End, oldDesignation.Limit.IsStopTuned); }
						}

						designation.CorrectTimeRangeIfInvalid();
						if (oldDesignation.ChildCount > 0)
						{
							// Links are cloned rather than moved, so they stay intact on the old
							// designation, which may still be deleted or kept as a backup.
							var copiedLinks = oldDesignation
								.Children
								.Select(i => i.Clone(true, true))
								.ToReadOnly();
							designation.Children.SetItems(copiedLinks);
						}
					}
				}
				else
				{ existingSceneToMatch = existingScenes.FirstOrDefault(i => attachment.IsEquivalent(i.Attachment)); }

				if (existingSceneToMatch != null)
				{
					// A matched scene is removed from the list so that it cannot be matched again
					// by a later child.
					existingScenes.Remove(existingSceneToMatch);
					existingSceneToMatch.Attributes?.CopyTo(child.GetAttributes(), false);
					child.WaitSeconds = existingSceneToMatch.WaitSeconds;
				}
			}

			return child;
		}

		protected override TScript CreateParent()
		{
			var script = ImportContext.Repository.CreateRecord<TScript>();
			// Uses the ID and name resolved by FindUniqueIdAndName; if these have not been
			// resolved since the last media ID change, both are null.
			script.Id = CurrentUniqueParentId;
			script.Name = CurrentUniqueParentName;
			return script;
		}

		protected override async Task<TScript> GetCurrentParent(IRepositoryReadWriteContext repo, CancellationToken token)
		{
			var script = CreateParent();

			if (IdImportStatus.HasFlag(IdImportStatus.Flag_UsingOriginalId))
			{
				var existing = await FindReplacedMedia(script.Id, repo, token);
				// With a backup, the old scripts are renamed and kept; without one, they are
				// renamed _previous and deleted after the commit by DeleteReplacedRecords.
				if (IdImportStatus.HasFlag(IdImportStatus.Flag_CreateBackup))
				{
					foreach (var mediaScript in existing)
					{
						mediaScript.Id = await BarcodeHelper.GetFirstAvailableId($"{mediaScript.Id}_backup", repo, false);
						await repo.Update(mediaScript);
					}
				}
				else
				{
					if (existing.Count > 0)
					{
						foreach (var mediaScript in existing)
						{
							mediaScript.Id = await BarcodeHelper.GetFirstAvailableId($"{mediaScript.Id}_previous", repo, false);
							await repo.Update(mediaScript);
						}
						ReplacedMediaToDelete = existing;
					}
				}
			}

			await repo.Save(script);

			Imported.Add(script);

			return script;
		}

		/// <summary>
		/// Loads the replaced scripts with their scenes and the designations attached to those
		/// scenes, and records each script's scenes under its current ID for CreateChild to match
		/// against.
		/// </summary>
		private async Task<IReadOnlyArray<IL1Media>> FindReplacedMedia(string id, IRepositoryReadContext repo, CancellationToken token)
		{
			var replaced = (await repo.FindByMediaId(id, token: token)).ToReadOnlyWhereOfType<IL1Media>();
			var replacedScripts = replaced.ToReadOnlyWhereOfType<TScript>();
			await repo.LoadChildren(replacedScripts, token);

			var assetsToMatch = new List<Designation>();
			foreach (var mediaScript in replacedScripts)
			{
				foreach (var scene in mediaScript.Children)
				{
					if (scene.Attachment is Designation assetToMatch)
					{ assetsToMatch.Add(assetToMatch); }
				}
				// An entry left when the same ID was replaced earlier in this import is
				// overwritten.
				ReplacedScenesByOriginalParentId[mediaScript.Id] = mediaScript.Children.ToList();
			}
			await repo.LoadChildren(assetsToMatch, token);

			return replaced;
		}

		protected override Task OnChangesCommitting()
		{
			return FindUniqueIdAndName();
		}

		protected override async Task OnChangesCommitted()
		{
			await DeleteReplacedRecords();

			SceneMedia.Clear();
			CreatedDesignations.Clear();
			await base.OnChangesCommitted();
		}

		private async Task FindUniqueIdAndName()
		{
			var id = CurrentMediaId;
			var name = default(string);

			// Check to see if the media ID contains a
			// name after the barcode.
			var split = id.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			// For example, "AB123 - Opening" splits into "AB123", "-" and "Opening". The ID
			// becomes "AB123", and the name is "- Opening" trimmed to "Opening".
			if (split.Length > 1)
			{
				id = split[0].TrimEnd(' ', '-', '_');
				name = string.Join(" ", split.Skip(1)).TrimStart(' ', '-', '_');
			}

			// A throwaway record carries the proposed ID and name to ConfirmId. Its possibly
			// edited values are used only when the status says the ID was updated.
			var dummy = ImportContext.Repository.CreateRecord<TScript>();
			dummy.Id = id;
			dummy.Name = name;
			var idStatus = await ImportContext.ConfirmId(dummy);

			if (idStatus.HasFlag(IdImportStatus.Flag_DoNotImport))
			{ throw new OperationCanceledException("Import cancelled."); }

			if (idStatus.HasFlag(IdImportStatus.Flag_UsingUpdatedId))
			{
				id = dummy.Id;
				name = dummy.Name;
			}

			IdImportStatus = idStatus;
			CurrentUniqueParentId = id;
			CurrentUniqueParentName = name;
		}

		private async Task DeleteReplacedRecords()
		{
			if (ReplacedMediaToDelete?.Count > 0)
			{
				var commandParam = new Commands.DeleteRecordsCommandParameter
				{
					Records = ReplacedMediaToDelete,
					SuppressConfirmationPrompt = true
				};
				await ImportContext.CommandManager.Commands.DeleteRecords.Execute(commandParam);
			}
			// Reset even when nothing was deleted, so the list never carries over to the next
			// media ID.
			ReplacedMediaToDelete = null;
		}

		protected override async Task SaveChanges(IRepositoryReadWriteContext repo, IExecutionStatus status)
		{
			await base.SaveChanges(repo, status);

			if (IdImportStatus.HasFlag(IdImportStatus.Flag_UsingOriginalId))
			{
				// When the original ID is kept, the scenes of every imported script are saved
				// again, together with the new designations, their limits and any cloned children.
				var mediaToSave = new List<IRecord>();
				foreach (var script in Imported)
				{ mediaToSave.AddRange(script.Children); }
				foreach (var designation in CreatedDesignations)
				{
					mediaToSave.Add(designation);
					mediaToSave.Add(designation.Limit);
					if (designation.HasChildren)
					{ mediaToSave.AddRange(designation.Children); }
				}
				await repo.Save(mediaToSave.AsReadOnlyArray());
			}
		}

		protected override async Task SaveRecords(IRepositoryReadWriteContext repo, IExecutionStatus status)
		{
			if (CreatedDesignations.Count > 0)
			{
				var records = new List<IRecord>();
				var update = new List<DepositionSegment>();
				foreach (var designation in CreatedDesignations)
				{
					// A designation already present in its parent's children is skipped, so it is
					// neither inserted twice nor reordered. Each changed parent segment is updated
					// only once.
					if (!designation.Parent.Children.Contains(designation))
					{
						designation.DisplayOrder = 0;
						designation.BarcodeId = 0;
						designation.Parent.Children.Add(designation);

						records.Add(designation);
						records.Add(designation.Limit);
						if (!update.Contains(designation.Parent))
						{ update.Add(designation.Parent); }
					}
				}

				await repo.Insert(records.AsReadOnlyArray());
				await repo.Update(update.AsReadOnlyArray());
			}
		}

		protected bool TryGetTranscriptLines(Deposition deposition, PageLineRange range, out IReadOnlyArray<TranscriptLine> lines, out IReadOnlyArray<DepositionSegment> segments)
		{
			lines = ReadOnlyArray<TranscriptLine>.Empty;
			segments = ReadOnlyArray<DepositionSegment>.Empty;
			if (!deposition.TryGetTranscriptLines(out lines))
			{ return false; }

			// For example, a range beginning at index 3 and ending at index 7 selects 7 - 3 + 1 =
			// 5 lines. A begin that is not found, or an end before the begin, makes the call fail.
			var firstCount = lines.FindLineIndex(range.Begin);
			var lastCount = lines.FindLineIndex(range.End) - firstCount + 1;
			if (firstCount < 0 || lastCount <= 0)
			{ return false; }

			lines = lines
				.Skip(firstCount)
				.Take(lastCount)
				.ToReadOnly();
			var videoIds = lines.SelectDistinctToArray(l => l.VideoId);
			segments = deposition
							.Children
							.ReadOnly
							.Where(s => videoIds.Contains(s.Limit.SegmentBarcodeId))
							.OrderBy(s => s.Limit.SegmentBarcodeId)
							.ToReadOnly();

			// Succeeds only when at least one line was selected and the number of matching
			// segments equals the number of distinct video IDs in those lines.
			return (lines.Count > 0 && segments.Count == videoIds.Length);
		}

		protected override Task<IReadOnlyArray<IMediaRecord>> GetImportedRecords(IRepositoryReadContext repo, IExecutionStatus status)
		{
			// The records were gathered while the lines were imported, so this step reports
			// completion at once and returns a snapshot of SceneMedia.
			status.PercentComplete = 1;
			return Task.FromResult(SceneMedia.ToReadOnly());
		}
	}
}
