/*
 * Splits designation scripts into groups of scenes, inserts links into designations, looks for
 * designation scenes that continue across a page break, and saves edited transcripts. Most
 * operations that change a case first take a hold on it and release it when the method returns.
 * Inserting a link loads the designation's children, adds the link, re-sorts the links by start
 * time, then saves the link, the designation and the sorted links. Saving a transcript first fills
 * and writes the transcript DTO, then saves the deposition, segments, limits and transcript
 * through one read-write context, taking a synched or unsynched path depending on whether segment
 * view models were given.
 */
using Autofac;
using Humanizer;
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Data;
using OblaRo.Dto;
using OblaRo.Media;
using OblaRo.Media.Encoder;
using OblaRo.Models;
using OblaRo.Settings;
using OblaRo.Threading;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Designations;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace OblaRo.Services
{
	public partial class TranscriptToolkit : ContextBase, ITranscriptToolkit
	{
		/// <summary>
		/// Expression-bodied, so it reads the current application settings on every access instead
		/// of keeping a copy.
		/// </summary>
		public DesignationSettings Settings => OblaRoContext.AppSettings.DesignationSettings;

		// split a Script into many Scripts the way the user requested
		public async Task<IReadOnlyArray<DesignationScript>?> SplitScript(DesignationScript script, ScriptSplitMethod method, string? startingId, string? nameFormat, IRepositoryReadWriteContext repo, IExecutionStatus? status)
		{
			// hold the case.
			if (!OblaRoContext.Case.TryHold(out ICaseContext? caseStateDummyVariable))
			{
				// Returns an empty array, not null, when the case cannot be held, so callers see
				// the same result as for a script with no scenes.
				return ReadOnlyArray<DesignationScript>.Empty;
			}

			using ICaseContext caseState = caseStateDummyVariable;

			// load the child scenes
			await script.LoadChildren(repo);

			IReadOnlyArray<DesignationScene> scenes = script.Children.ReadOnly;
			if (scenes.Count == 0)
			{
				return ReadOnlyArray<DesignationScript>.Empty;
			}

			// group the scenes into groups
			List<List<DesignationScene>> sceneLists = [new()];
			// Grouping starts from one empty list, and each scene is added to the last list unless
			// the split method calls for a new list before it.
			for (int i = 0; i < scenes.Count; i++)
			{
				DesignationScene scene = scenes[i];
				// see if we should start a new sublist
				if (sceneLists[^1].Count > 0)
				{
					// The check uses the previous scene in the current group, not the scene being
					// placed.
					bool isAutoAdvanceScene = sceneLists[^1][^1].GetAttributes().IsAutoAdvance;
					// SplitAll puts every scene in its own group, SplitOnAutoAdvance keeps a scene
					// with the one after it when it is auto-advance, and any other method keeps
					// all scenes together; for example, A(auto), B, C(auto), D with
					// SplitOnAutoAdvance gives [A,B] and [C,D].
					bool startNewList = method == ScriptSplitMethod.SplitAll || (method == ScriptSplitMethod.SplitOnAutoAdvance && !isAutoAdvanceScene);
					if (startNewList)
					{
						sceneLists.Add(new List<DesignationScene>());
					}
				}
				sceneLists[^1].Add(scene);
			}

			List<DesignationScript> scripts = [];
			// The starting id is cleaned before the repository is searched for the first id not
			// already in use.
			startingId = BarcodeHelper.CleanBarcode(startingId);
			string? currentId = await BarcodeHelper.GetFirstAvailableId(startingId, repo);
			// Each group gets an equal share of progress, for example 0.25 each for four groups;
			// sceneLists always holds at least one list, so this never divides by zero.
			float progressEach = 1f / sceneLists.Count;
			foreach (List<DesignationScene> sceneList in sceneLists)
			{
				IReadOnlyArray<DesignationScene> scenesInScript = sceneList.AsReadOnlyArray();
				DesignationScript newScript = DataContext.CreateRecord<DesignationScript>();
				newScript.Id = currentId;
				// The name is built from the group's scenes and the optional format.
				newScript.Name = Format(scenesInScript, nameFormat);

				scripts.Add(newScript);

				IExecutionStatus? addScriptStatus = status.ToRange(progressEach);
				await AddNewDesignationScript(scenesInScript, newScript, repo, addScriptStatus);
				// Passing currentId as the only taken value moves to the next id after it, and the
				// repository check then skips ids already stored.
				currentId = BarcodeHelper.GetFirstAvailableId(currentId, currentId.AsReadOnlyArrayOf());
				currentId = await BarcodeHelper.GetFirstAvailableId(currentId, repo);
			}
			// Scripts come back in the same order as the scene groups.
			return scripts.AsReadOnlyArray();
		}

		public Task<Link?> InsertClearLink(Designation designation, TranscriptLine line, TimeSpan? position, IRepositoryReadWriteContext repo)
		{
			// A clear link is marked Unlink and gets no attachment, while its text and video stay
			// visible.
			return InsertLink(designation, line, record: null, hideLink: true, hideText: false, hideVideo: false, splitScreen: false, position, repo);
		}

		public async Task<Link?> InsertLink(Designation designation, TranscriptLine line, IMediaRecord? record, bool hideLink, bool hideText, bool hideVideo, bool splitScreen, TimeSpan? position, IRepositoryReadWriteContext repo)
		{
			// hold the case.
			if (!OblaRoContext.Case.TryHold(out ICaseContext? caseStateDummyVariable))
			{
				// Returns null without creating anything when the case cannot be held.
				return null;
			}

			using ICaseContext caseState = caseStateDummyVariable;

			// Existing links are loaded first, so the later sort and update cover them as well as
			// the new link.
			await designation.LoadChildren(repo);

			// dereference the record
			if (record is IL1Media l1)
			{
				IReadOnlyArray<RalreRex> mediaL1links = await l1.GetChildren(repo);
				// An L1 media item is replaced by its first child, or by null when it has none, so
				// that child becomes the attachment.
				record = mediaL1links.FirstOrDefault();
			}

			// Create a new link at the location of the invoker
			Link link = designation.CreateChild();
			LinkAttributes linkAttributes = link.GetAttributes();
			// An explicit position takes precedence, and otherwise the link starts at the line's
			// video start time.
			link.StartTime = position ?? line.VideoStartTime;
			link.PageLine = line.PageLine;

			if (hideLink)
			{
				// A hidden link only sets Unlink and leaves Attachment unset, so the record
				// argument is ignored.
				linkAttributes.Unlink = true;
			}
			else
			{
				link.Attachment = record;
			}
			linkAttributes.HideText = hideText;
			linkAttributes.HideVideo = hideVideo;
			linkAttributes.IsSplitScreen = splitScreen;

			TimeSpan padding = OblaRoContext.AppSettings.DesignationSettings.LinkPadding;

			// Begin and End Buffer
			if (link.StartTime < (designation.TimeRange.Begin + padding))
			{
				link.StartTime = designation.TimeRange.Begin + padding;
			}
			else if (link.StartTime > (designation.TimeRange.End - padding))
			{
				link.StartTime = designation.TimeRange.End - padding;
			}

			link.SetDefaultName();

			// set the link in place
			using IDisposable suppressScope = designation.BeginNotifySuspensionScope(suppressNotifications: true);

			// link relationship
			designation.Children.Add(link);

			// get sorted links to account for re-indexing in Save
			IReadOnlyArray<Link> updated = designation.SortChildrenByStartTime();

			// save the changes
			await repo.Save(link);
			await repo.Save(designation);
			// Every link returned by the sort is updated, not just the new one, so indexes changed
			// by the sort are stored.
			await repo.Update(updated);

			return link;
		}

		/// <summary>
		/// Returns true at once when no link falls outside the given lines, and otherwise asks the
		/// user.
		/// </summary>
		protected Task<bool> ConfirmLinksInRange(IReadOnlyList<Link> links, IReadOnlyList<TranscriptLine> lines)
		{
			IReadOnlyArray<Link> linksOutOfRange = GetLinksOutOfRange(links, lines);
			return ConfirmLinksOutOfRange(linksOutOfRange);
		}

		protected async Task<bool> ConfirmLinksOutOfRange(IReadOnlyList<Link> linksOutOfRange)
		{
			// Early out if all the links are in range
			int linksOutOfRangeCount = linksOutOfRange.Count;
			if (linksOutOfRangeCount == 0)
			{
				return true;
			}

			IMessageBoxViewModel dialog = NavigationService.CreateMessageDialog();
			// One link gives "A link is outside of the new range.", and three give "There are 3
			// links outside of the new range."
			string linksPhrase = linksOutOfRangeCount == 1 ? "A link is" : $"There are {linksOutOfRangeCount} links";
			string caption = $"{linksPhrase} outside of the new range.{Str.Nl2}Do you want to continue?";
			dialog.Configure(MessageBox.WarningWithCancel(caption, buttonOrder: MessageBoxButtonOrder.YesNoCancel));
			DialogResult moveLinks = await dialog.ShowDialog();
			// Only Yes continues, and No and Cancel both return false.
			return moveLinks == DialogResult.Yes;
		}

		/// <summary>
		/// A candidate qualifies only if it has the same highlighter, an equivalent parent and a
		/// line index directly next to this designation's lines. The page-start case is tried
		/// before the page-end case, so a scene that could join in either direction reports the
		/// earlier neighbour with isMergeableBefore true.
		/// </summary>
		private static bool TryFindMergeable(ISceneRecord scene, List<ISceneRecord> mergeCandidates, [NotNullWhen(true)] out ISceneRecord? mergeable, out bool isMergeableBefore)
		{
			mergeable = null;
			isMergeableBefore = false;

			// A scene without a designation, a limit, or a transcript two parent levels up cannot
			// merge.
			if (scene.Attachment is not Designation designation
				|| designation.Limit is not Limit limit
				|| designation.Parent?.Parent?.Transcript is not Transcript transcript)
			{
				return false;
			}

			if (!designation.TryGetTranscriptLines(out IReadOnlyArray<TranscriptLine>? transcriptLines))
			{
				return false;
			}

			// a designation starting at the top of a page may continue one that ends on the previous page
			bool startsAtFirstLine = limit.FirstPageLine.Line == 1;
			if (limit.FirstPageLine.Page > transcript.PageLineRange.BeginPage && startsAtFirstLine)
			{
				foreach (ISceneRecord candidate in mergeCandidates)
				{
					if (candidate == scene || candidate.Attachment is not Designation other)
					{
						continue;
					}

					if (limit.HighlighterId != other.Limit?.HighlighterId || !designation.Parent.IsEquivalent(other.Parent))
					{
						continue;
					}

					// A designation without lines gets int.MinValue, which keeps the adjacency
					// test from matching in normal use; for example, if the other designation ends
					// at index 41 and this one starts at 42, they merge with this one after it.
					int otherLastIndex = other.GetDesignationLines(false).LastOrDefault()?.Index ?? int.MinValue;
					int firstIndex = designation.GetDesignationLines(false).FirstOrDefault()?.Index ?? int.MinValue;
					if (otherLastIndex + 1 == firstIndex)
					{
						mergeable = candidate;
						isMergeableBefore = true;
						return true;
					}
				}
			}

			// a designation ending at the bottom of a page may continue into one on the next page
			int lastLineIndex = transcriptLines.FindLineIndex(limit.LastPageLine);
			// The limit's last line must be found and must not be the final transcript line,
			// because the line after it is read next.
			if (lastLineIndex >= 0 && lastLineIndex < transcriptLines.Count - 1)
			{
				// The designation counts as ending at a page bottom only when the following
				// transcript line is on the next page number.
				bool nextLineOnNextPage = limit.LastPageLine.Page + 1 == transcriptLines[lastLineIndex + 1].Page;
				if (limit.LastPageLine.Page < transcript.PageLineRange.EndPage && nextLineOnNextPage)
				{
					foreach (ISceneRecord candidate in mergeCandidates)
					{
						if (candidate == scene || candidate.Attachment is not Designation other)
						{
							continue;
						}

						if (limit.HighlighterId != other.Limit?.HighlighterId || !designation.Parent.IsEquivalent(other.Parent))
						{
							continue;
						}

						int otherFirstIndex = other.GetDesignationLines(false).FirstOrDefault()?.Index ?? int.MinValue;
						int lastIndex = designation.GetDesignationLines(false).LastOrDefault()?.Index ?? int.MinValue;
						// This is the mirror of the earlier test: the candidate must start at the
						// index right after this designation's last line.
						if (otherFirstIndex == lastIndex + 1)
						{
							mergeable = candidate;
							isMergeableBefore = false;
							return true;
						}
					}
				}
			}

			// No neighbour was found in either direction.
			return false;
		}

		public async Task ActivateAutoSync(Deposition depo, IRepository repository)
		{
			DepositionAttributes depoAttributes = depo.GetAttributes();
			// An AutoSync config is created when the deposition has none, so enabling it keeps any
			// existing settings.
			AutoSyncConfig autoSync = depoAttributes.AutoSync ?? new AutoSyncConfig();
			autoSync.IsEnabled = true;
			depoAttributes.AutoSync = autoSync;
			// The attributes are assigned back to the deposition before it is saved in a write
			// session.
			depo.Attributes = depoAttributes;
			await repository.Write(w => w.Save(depo));
		}

		public List<ITranscriptLineViewModel> CreateLineModels(IReadOnlyList<TranscriptLine> lines, Deposition deposition)
		{
			// Lines with a repeated PgLn are dropped after the first, and LineIndex is the
			// position in the de-duplicated list; for example, PgLn values 1:1, 1:1, 1:2 give two
			// models with indexes 0 and 1.
			return lines
				.DistinctBy(l => l.PgLn)
				.Select((l, i) => CreateLineModel(l, deposition, i)).ToList();
		}

		public ITranscriptLineViewModel CreateLineModel(TranscriptLine line, Deposition deposition, int lineIndex)
		{
			// Each line model comes from the injected factory for the given deposition and then
			// gets its line and index.
			ITranscriptLineViewModel lineModel = _lineFactory(deposition);
			lineModel.Item = line;
			lineModel.LineIndex = lineIndex;
			return lineModel;
		}

		/// <summary>
		/// These members only call injected factory delegates with their arguments.
		/// </summary>
		public ITranscriptSegmentViewModel CreateSegmentModel(DepositionSegment segment)
		{
			return _segmentFactory(segment);
		}

		public IEditTranscriptInfoViewModel CreateEditTranscriptInfoDialog()
		{
			return _editTranscriptInfoModelFactory();
		}

		public ITranscriptSyncProblemViewModel CreateSyncProblemModel(TranscriptSyncProblem problem, string details, IReadOnlyList<ITranscriptLineViewModel> lines, PageLineRange range)
		{
			return _syncProblemModelFactory(problem, details, lines, range);
		}

		public async Task SaveTranscript(Deposition depo, IReadOnlyList<ITranscriptSegmentViewModel> segments, IReadOnlyList<ITranscriptLineViewModel> lines, IRepository repository)
		{
			// Get foundational pieces of the transcript, before we save anything
			Transcript transcript = depo.Transcript ?? throw new Exception("No transcript content was found.");

			// Having any segment view models selects the synched path for both the DTO and the
			// database save.
			bool isSynchingTranscript = segments.Count > 0;
			if (!TryLoadTranscriptDto(depo, out TranscriptDto? transcriptDto, synchchronousFileWrite: true))
			{
				throw new FileNotFoundException($"The transcript XML file could not be loaded from the path: '{transcript.GetAbsoluteFilePath()}'");
			}
			// The DTO must hold exactly one deposition, and a null, empty or multi-deposition
			// array throws.
			DepositionDto depoDto = transcriptDto.Depositions?.Length == 1 && transcriptDto.Depositions[0] is DepositionDto d 
				? d 
				: throw new FileNotFoundException($"The transcript XML file is not valid: '{transcript.GetAbsoluteFilePath()}'");

			if (!isSynchingTranscript)
			{
				FillTranscriptDtoUnsynched(depoDto, transcript, lines);
			}
			else
			{
				FillTranscriptDtoSynched(depoDto, transcript, segments, lines);
			}

			// The DTO file is written with the configured maximum sync backup count before any
			// database record is saved.
			SaveTranscriptDto(transcriptDto, transcript, OblaRoContext.AppSettings.DesignationSettings.MaxSyncBackupCount);

			if (!isSynchingTranscript)
			{
				await SaveDepositionUnsynched(depo, transcript, repository);
			}
			else
			{
				// Segment view models without an Item are left out of the save.
				IReadOnlyArray<DepositionSegment> syncSegments = segments.SelectToReadOnlyWhereNotNull(s => s.Item);
				await SaveDepositionSynched(depo, transcript, syncSegments, repository);
			}
		}

		private async Task SaveDepositionSynched(Deposition depo, Transcript transcript, IReadOnlyList<DepositionSegment> segments, IRepository repository)
		{
			IReadOnlyArray<Limit> limits = segments.SelectToReadOnlyWhereNotNull(s => s.Limit);
			Guard.IsTrue(segments.Count > 0, "hasSegments");

			DepositionSegment firstSegment = segments[0];

			// Find all segments that are no longer included in this transcript
			// Load the segments from the deposition object (might not be a complete list)
			IReadOnlyArray<DepositionSegment> depoSegments = await repository.Read(r => depo.GetChildren(r, setDisplayOrder: true));

			// determine which segments, if any, need to be deleted
			IReadOnlyArray<int> segmentIdsToKeep = segments.SelectToReadOnly(s => s.AutoId);
			// Segments stored on the deposition but not in the kept list are compared by AutoId
			// and deleted; for example, stored 1, 2, 3 with kept 1, 3 deletes 2.
			IReadOnlyArray<int> segmentIdsFromDepo = depoSegments.SelectToReadOnly(s => s.AutoId);
			IReadOnlyArray<int> deletedSegmentIds = segmentIdsFromDepo.Except(segmentIdsToKeep).ToReadOnly();
			IReadOnlyArray<DepositionSegment> deletedSegments = depoSegments.Where(s => deletedSegmentIds.Contains(s.AutoId)).ToReadOnly();
			if (deletedSegments.Count > 0)
			{
				// Order matters!!
				// If we update the depositionSegmentIDs on limits and designationscenes first,
				// we have to wait for the general changelog to catch up before we can delete it.
				// To get around issues with the changelog not being ready, delete this stuff first
				Log.Info($"Updated segment collection: [{segmentIdsFromDepo}] -> [{segmentIdsToKeep}]; deleted [{deletedSegmentIds}]", LogAspect.Transcript_Synching);
				// This call will take care of deleting associated scenes & designations as well.
				var deleteParameter = new DeleteRecordsCommandParameter()
				{
					Records = deletedSegments,
					SuppressConfirmationPrompt = true,
					SuppressNotifications = true
				};
				await CommandManager.Commands.DeleteRecords.Execute(deleteParameter);

				// HACK: wait for that change log to propagate
				await Task.Delay(500);
			}

			// Mark the deposition as synched and make sure its properties are up-to-date with the the first segment
			depo.Filename = firstSegment.Filename;
			// The deposition takes its file name and path from the first kept segment, and its
			// children become the kept segments in the given order, with display order reassigned.
			depo.RelativePath = firstSegment.RelativePath;
			depo.Children.SetItems(segments.ToReadOnly());
			depo.Children.ReassignDisplayOrder();

			// Save the records
			using IRepositoryReadWriteContext repo = await repository.OpenReadWrite();
			// Segments, limits, deposition and transcript are saved through one read-write context
			// and then committed with one call.
			await repo.Save(segments);
			await repo.Save(limits);
			await repo.Save(depo);
			await repo.Save(transcript);
			await repo.CommitChanges();
		}

		private async Task SaveDepositionUnsynched(Deposition depo, Transcript transcript, IRepository repository)
		{
			IReadOnlyArray<DepositionSegment> segments = depo.Children.ReadOnly;
			// The unsynched path requires exactly one segment on the deposition that is not
			// transcript-synched.
			Guard.IsTrue(segments.Count == 1 && !segments[0].IsTranscriptSynched(), "hasSingleUnsynchedSegment");

			IReadOnlyArray<Limit> limits = segments.SelectToReadOnlyWhereNotNull(s => s.Limit);

			// Save the records
			using IRepositoryReadWriteContext repo = await repository.OpenReadWrite();
			// This uses the same save order as the synched path, but no segments are deleted and
			// the deposition's file fields are not changed.
			await repo.Save(segments);
			await repo.Save(limits);
			await repo.Save(depo);
			await repo.Save(transcript);
			await repo.CommitChanges();
		}

		private static void FillTranscriptDtoSynched(DepositionDto depoDto, Transcript transcript, IReadOnlyList<ITranscriptSegmentViewModel> segments, IReadOnlyList<ITranscriptLineViewModel> lines)
		{
			Guard.IsTrue(segments.Count > 0, "hasSegments");

			// The DTO's segments are replaced entirely by the ones built from the view models.
			List<DepositionSegmentDto> segmentDtos = CreateSegmentDtos(segments, lines);
			depoDto.Segments = [.. segmentDtos];
			// Sync info and sync history are copied from the transcript record into the DTO.
			depoDto.SyncInfo = Dto.Create(transcript.SyncInfo);
			depoDto.SyncHistory = Dto.CreateEach(transcript.SyncHistory);
			// The total number of line DTOs written across all segments must equal the number of
			// line view models, or Guard fails.
			int writtenLineDtoCount = depoDto.Segments?.Select(s => s.TranscriptLines?.Length ?? 0).DefaultIfEmpty().Sum() ?? 0;
			Guard.IsTrue(writtenLineDtoCount == lines.Count, "allLinesAccountedFor");
		}

		private static void FillTranscriptDtoUnsynched(DepositionDto depoDto, Transcript transcript, IReadOnlyList<ITranscriptLineViewModel> lines)
		{
			// Without sync, all line items go into a single segment DTO that replaces any existing
			// segments.
			DepositionSegmentDto segmentDto = CreateSegmentDtoUnsynched(lines.ToItems());
			depoDto.Segments = [segmentDto];
			// The same line-count check as in the synched path confirms that every line was
			// written.
			int writtenLineDtoCount = depoDto.Segments?.Select(s => s.TranscriptLines?.Length ?? 0).DefaultIfEmpty().Sum() ?? 0;
			Guard.IsTrue(writtenLineDtoCount == lines.Count, "allLinesAccountedFor");
		}
	}
}
