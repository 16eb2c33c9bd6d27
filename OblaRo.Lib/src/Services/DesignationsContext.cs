/*
 * Keeps per-case lists of highlighters and depositions and edits designations, the scenes that
 * show them, and the depo runs built from them. Both lists load through a shared promise, so calls
 * that overlap run one repository query. SyncLock guards creation of the promises. Case switches
 * and repository changes clear the lists and promises and raise HighlightersChanged or
 * DepositionsChanged. Editing methods change limits, links and scene order in memory first, then
 * write them through OblaRoContext.Repository, often inside a notify-suspension scope or a
 * transaction. The publishing methods turn transcript lines or designation scenes into
 * presentation content and record an undo action for each.
 */
using Humanizer;
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Comparers;
using OblaRo.Data;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Settings;
using OblaRo.Threading;
using OblaRo.Utils;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Designations;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using OblaRo.IO;
using OblaRo.Transcripts;

namespace OblaRo.Services
{
	/// <summary>
	/// Registered as a single instance, so the cached lists, the in-flight promises and
	/// PreviewModel are shared by every caller that resolves IDesignationsContext.
	/// </summary>
	[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IDesignationsContext))]
	public class DesignationsContext : ContextBase, IDesignationsContext
	{
		/// <summary>
		/// Called with a tuning mode and a Change built by CreateConfirmUpdateDialog from the
		/// current and previous positions.
		/// </summary>
		private readonly Func<TuningMode, Change<TimeSpan>, IConfirmUpdateTunePositionViewModel> _confirmUpdateModelFactory;
		private readonly Func<IDesignationPreviewViewModel> _previewModelFactory;
		private readonly Func<IEditTranscriptNameDateViewModel> _editNameDateModelFactory;
		private readonly Func<IRemoveDesignationOverlapsViewModel> _removeOverlappingDesignationsModelFactory;
		/// <summary>
		/// Builds a line view model bound to one deposition; CreateLineModel then sets the line and
		/// its index on it.
		/// </summary>
		private readonly Func<Deposition, ITranscriptLineViewModel> _lineFactory;

		/// <summary>
		/// Non-null only while a highlighter load is in flight. Callers that find it set await its
		/// task instead of querying again. It is cleared when the load ends or fails, and by the
		/// case and repository change handlers.
		/// </summary>
		private TaskCompletionSource<IReadOnlyArray<Highlighter>>? _highlightersPromise;
		/// <summary>
		/// Same role as _highlightersPromise, for the deposition load in GetDepositions.
		/// </summary>
		private TaskCompletionSource<IReadOnlyArray<Deposition>>? _depositionsPromise;

		/// <summary>
		/// Raised when a repository change comes from highlighters, and again after every case
		/// switch.
		/// </summary>
		public event EventHandler? HighlightersChanged;
		/// <summary>
		/// Raised when a repository change comes from depositions, and again after every case
		/// switch.
		/// </summary>
		public event EventHandler? DepositionsChanged;

		public DesignationsContext(
			Func<IDesignationPreviewViewModel> previewModelFactory,
			Func<IEditTranscriptNameDateViewModel> editNameDateModelFactory,
			Func<TuningMode, Change<TimeSpan>, IConfirmUpdateTunePositionViewModel> confirmUpdateModelFactory,
			Func<IRemoveDesignationOverlapsViewModel> removeOverlappingDesignationsModelFactory,
			Func<Deposition, ITranscriptLineViewModel> lineFactory,
			IWorkQueue workQueue,
			IMediaProvider mediaProvider,
			INotificationService notificationService,
			INavigationService navigationService,
			Lazy<IOblaRoContext> oblaRoContext)
			: base(oblaRoContext)
		{
			_previewModelFactory = previewModelFactory;
			_editNameDateModelFactory = editNameDateModelFactory;
			_confirmUpdateModelFactory = confirmUpdateModelFactory;
			_removeOverlappingDesignationsModelFactory = removeOverlappingDesignationsModelFactory;
			_lineFactory = lineFactory;

			// One long-running background operation is created per service instance and exposed as
			// CreateDesignationListOp.
			CreateDesignationListOp = workQueue.CreateOperation(
				"Create designation list",
				TaskDispatcher.LongRunning);

			MediaProvider = mediaProvider;
			NotificationService = notificationService;
			NavigationService = navigationService;

			// Attach to events
			OblaRoContext.CaseChanged += OblaRoContext_CaseChanged;
			// CaseChanging empties both lists and promises before the switch. CaseChanged raises
			// both events afterward and schedules a highlighter preload. Repository Changing
			// clears one list when its record type is edited. Without these handlers the lists
			// would keep data from the previous case.
			OblaRoContext.CaseChanging += OblaRoContext_CaseChanging;
			OblaRoContext.Repository.Changing += Repository_Changing;
		}

		// BackgroundOperations
		public IBackgroundOperation CreateDesignationListOp { get; }

		private IMediaProvider MediaProvider { get; }
		/// <summary>
		/// Reused by PreviewDesignation while its IsShown is true; a new model replaces it once the
		/// old one is no longer shown.
		/// </summary>
		private IDesignationPreviewViewModel? PreviewModel { get; set; }
		/// <summary>
		/// Last list stored by GetHighlighters. It is read back only while the app is shutting
		/// down, and it is reset to Empty on a case switch or a highlighter change.
		/// </summary>
		private IReadOnlyArray<Highlighter> Highlighters { get; set; }
		/// <summary>
		/// Last list stored by GetDepositions, with the same shutdown-only read and the same reset
		/// rules as Highlighters.
		/// </summary>
		private IReadOnlyArray<Deposition> Depositions { get; set; }
		protected INotificationService NotificationService { get; }
		
		public INavigationService NavigationService { get; }
		
		/// <summary>
		/// Read through the app settings on every access rather than stored, so it follows changes
		/// to AppSettings.
		/// </summary>
		public DesignationSettings Settings => OblaRoContext.AppSettings.DesignationSettings;
		public IRepository Repository => OblaRoContext.Repository;
		public IFileManager FileManager => OblaRoContext.FileManager;

		#region Common

		/// <summary>
		/// The deposition goes to the factory; the line and its position are assigned to the view
		/// model afterward.
		/// </summary>
		public ITranscriptLineViewModel CreateLineModel(TranscriptLine line, Deposition deposition, int lineIndex)
		{
			var vm = _lineFactory.Invoke(deposition);
			vm.Item = line;
			vm.LineIndex = lineIndex;

			return vm;
		}

		/// <summary>
		/// Returns the highlighter with the lowest Id, or null when the case has none.
		/// </summary>
		public async Task<Highlighter?> GetDefaultHighlighter()
		{
			var highlighters = await GetHighlighters();
			return highlighters
				.OrderBy(h => h.Id)
				.FirstOrDefault();
		}

		/// <summary>
		/// Overlapping calls share one query. The first caller creates the promise under SyncLock
		/// and loads; the others await its task. The promise is cleared once the load ends, so a
		/// later call queries the repository again.
		/// </summary>
		public async Task<IReadOnlyArray<Highlighter>> GetHighlighters()
		{
			var highlighters = Highlighters;
			// While shutting down, the stored list is returned as is and no query is started.
			if (OblaRoContext.IsShuttingDown)
				return highlighters;

			TaskCompletionSource<IReadOnlyArray<Highlighter>>? highlightersPromise = _highlightersPromise;
			bool isLoading = false;
			// Unlocked read first; the value is read again under the lock so that only one caller
			// can create the promise.
			if (highlightersPromise == null)
			{
				// Only the promise creation runs inside the lock. The repository query runs after
				// the lock is released, so waiting callers never hold SyncLock across an await.
				using (var caseLocker = TimedLocker.Lock(SyncLock))
				{
					highlightersPromise = _highlightersPromise;
					if (highlightersPromise == null)
					{
						_highlightersPromise = new TaskCompletionSource<IReadOnlyArray<Highlighter>>();
						highlightersPromise = _highlightersPromise;
						isLoading = true;
					}
				}
			}

			// A caller that did not create the promise just awaits the loader's result, or its
			// exception.
			if (!isLoading)
				return await highlightersPromise.Task;

			try
			{
				highlighters = await OblaRoContext.Repository.Highlighters.SelectRecords();
			}
			catch (Exception ex)
			{
				// The promise is cleared before it is faulted so that the next call starts a fresh
				// load. Callers already waiting get the same exception, and the loading caller
				// rethrows it.
				_highlightersPromise = null;
				highlightersPromise.TrySetException(ex);
				throw;
			}
			// Sorted by Id, so index order matches the order GetDefaultHighlighter and
			// SetHighlighter rely on.
			highlighters = highlighters.OrderBy(h => h.Id).ToReadOnly();

			// Waiters are completed first; then the list is stored and the promise cleared for the
			// next load.
			highlightersPromise.TrySetResult(highlighters);
			Highlighters = highlighters;
			_highlightersPromise = null;

			return highlighters;
		}

		/// <summary>
		/// Same shared-promise loading as GetHighlighters. In addition, the result is ordered with
		/// IdComparer and every record must arrive with its transcript.
		/// </summary>
		public async Task<IReadOnlyArray<Deposition>> GetDepositions()
		{
			var depos = Depositions;
			if (OblaRoContext.IsShuttingDown)
				return depos;

			TaskCompletionSource<IReadOnlyArray<Deposition>>? depositionsPromise = _depositionsPromise;
			bool isLoading = false;
			if (depositionsPromise == null)
			{
				using (var caseLocker = TimedLocker.Lock(SyncLock))
				{
					depositionsPromise = _depositionsPromise;
					if (depositionsPromise == null)
					{
						_depositionsPromise = new TaskCompletionSource<IReadOnlyArray<Deposition>>();
						depositionsPromise = _depositionsPromise;
						isLoading = true;
					}
				}
			}

			if (!isLoading)
				return await depositionsPromise.Task;

			try
			{
				depos = await OblaRoContext.Repository.Depositions.SelectRecords();
			}
			catch (Exception ex)
			{
				_depositionsPromise = null;
				depositionsPromise.TrySetException(ex);
				throw;
			}
			// Ids are ordered through IdComparer.Default rather than the default string order.
			depos = depos.OrderBy(
				h => h.Id, IdComparer.Default).ToReadOnly();
			foreach (var depo in
				depos)
			{
				// Every deposition returned by SelectRecords must already carry its Transcript; a
				// null one makes Guard throw here.
				Guard.IsNotNull(
					depo.Transcript,	// Load needs to happen in SelectRecords()
					"transcript");
			}

			depositionsPromise.TrySetResult(depos);

			Depositions = depos;
			_depositionsPromise = null;

			return depos;
		}

		public IEditTranscriptNameDateViewModel CreateEditNameDateDialog()
		{
			return _editNameDateModelFactory.Invoke();
		}

		/// <summary>
		/// Change.Create receives the current position first and the previous one second.
		/// </summary>
		public IConfirmUpdateTunePositionViewModel CreateConfirmUpdateDialog(TuningMode mode, TimeSpan previousPosition, TimeSpan currentPosition)
		{
			return _confirmUpdateModelFactory.Invoke(mode, Change.Create(currentPosition, previousPosition));
		}

		/// <summary>
		/// Loads the script's scenes and merges them with the list overload, honouring the same
		/// doNotSave flag.
		/// </summary>
		public async Task MergePageToPage(IScriptRecord script, bool doNotSave = false)
		{
			await script.LoadChildren(OblaRoContext.Repository);
			await MergePageToPage(script.Children.ReadOnly.ToReadOnly<ISceneRecord>(), doNotSave);
		}

		public async Task MergePageToPage(IReadOnlyArray<ISceneRecord> scenes, bool doNotSave = false)
		{
			// An empty list needs no parent check and merges nothing.
			if (scenes.Count == 0)
				return;

			// The first scene's parent is the reference; every scene must have an equivalent
			// parent, otherwise an ArgumentException is thrown before anything changes.
			var script = scenes.First().Parent;
			if (script == null)
				Guard.Throw(new ArgumentException("Scenes must have a parent assigned.", nameof(scenes)));

			foreach (var scene in scenes)
			{
				if (scene.Parent?.IsEquivalent(script) != true)
					Guard.Throw(new ArgumentException("Scenes must have the same parent.", nameof(scenes)));
			}

			var updatedDesignations = new List<Designation>();
			var updatedLimits = new List<Limit>();
			var updatedLinks = new List<Link>();
			var deletedScenes = new List<ISceneRecord>();
			// A scene is removed from availableForMerge once it has been offered as a merge
			// partner, so it can't be absorbed twice.
			var availableForMerge = new List<ISceneRecord>(scenes);

			bool didMerge;
			// Full passes repeat until one merges nothing; each merge changes a limit, which can
			// make another scene adjacent.
			do
			{
				didMerge = false;

				foreach (var scene in scenes)
				{
					// Absorbed scenes stay in scenes but are skipped, because their links now
					// belong to another designation.
					if (deletedScenes.Contains(scene))
						continue;

					if (scene.Attachment is not Designation designation
						|| designation.Limit is not Limit limit)
					{
						continue;
					}

					// The transcript comes from the designation's segment's parent.
					// TryFindMergeable needs it for page bounds and lines per page.
					var transcript = designation.Parent?.Parent?.Transcript;
					if (transcript == null)
						continue;

					// One scene keeps absorbing neighbours, so a run across three pages collapses
					// into a single designation.
					while (TryFindMergeable(scene, availableForMerge, out var mergeable, out var isMergeBefore))
					{
						// Removed before the attachment check, so a partner without a designation
						// or limit is not offered again either.
						availableForMerge.Remove(mergeable);

						if (mergeable.Attachment is Designation toMergeDesignation
							&& toMergeDesignation.Limit is Limit toMergeLimit)
						{
							deletedScenes.Add(mergeable);

							didMerge = true;

							// The absorbed designation's links move to the surviving designation
							// and are recorded for a repository update.
							if (toMergeDesignation.ChildCount > 0)
							{
								// more to merge
								await toMergeDesignation.LoadChildren(OblaRoContext.Repository);
								updatedLinks.AddRange(toMergeDesignation.Children.ReadOnly);

								designation.Children.AddRange(toMergeDesignation.Children.ReadOnly);
								toMergeDesignation.Children.Clear();
							}

							// A partner before the scene supplies the new start (first page-line,
							// start time and its tuned flag); a partner after it supplies the new
							// stop.
							if (isMergeBefore)
							{
								limit.FirstPageLine = toMergeLimit.FirstPageLine;
								limit.Start = toMergeLimit.Start;
								limit.IsStartTuned = toMergeLimit.IsStartTuned;
							}
							else
							{
								limit.LastPageLine = toMergeLimit.LastPageLine;
								limit.Stop = toMergeLimit.Stop;
								limit.IsStopTuned = toMergeLimit.IsStopTuned;
							}

							// The merged limit keeps the longer of the two maximum line times.
							limit.MaxLineTime = Math.Max(
								limit.MaxLineTime,
								toMergeLimit.MaxLineTime);

							designation.SetDefaultName();

							// A designation that absorbs several partners is added once per merge,
							// so the update lists may repeat it.
							updatedDesignations.Add(designation);
							updatedLimits.Add(limit);
						}
					}
				}
			}
			while (didMerge);

			// If no candidate was removed, nothing was merged, and the method returns without
			// touching the script or the repository.
			if (availableForMerge.Count == scenes.Count)
				return;

			// Update parent to remove deleted scenes
			script.Children.RemoveRange(deletedScenes.AsReadOnlyArray());

			// With doNotSave set, the in-memory changes (limits, moved links, removed scenes)
			// stay, but nothing is written or deleted.
			if (doNotSave == false)
			{
				await OblaRoContext.Repository.Update(script);
				await OblaRoContext.Repository.Update(updatedDesignations.AsReadOnlyArray());
				await OblaRoContext.Repository.Update(updatedLimits.AsReadOnlyArray());
				await OblaRoContext.Repository.Update(updatedLinks.AsReadOnlyArray());
				if (deletedScenes.Count > 0)
				{
					// Absorbed scenes are removed through the DeleteRecords command with its
					// confirmation prompt turned off.
					await OblaRoContext.CommandManager.Commands.DeleteRecords.Execute(
						new DeleteRecordsCommandParameter
						{
							Records = deletedScenes.AsReadOnlyArray(),
							SuppressConfirmationPrompt = true,
						});
				}
			}
		}

		/// <summary>
		/// Collects script records that have children, scenes attached to designations, and
		/// notebooks whose attachment is one of those. For a notebook, the attachment is collected
		/// rather than the notebook. The list then goes to the overlap-removal dialog.
		/// </summary>
		public async Task<IReadOnlyArray<IScriptRecord>> RemoveDesignationOverlaps(IReadOnlyArray<ICaseRecord> records, bool doNotSave = false)
		{
			if (records.Count == 0)
				return ReadOnlyArray<IScriptRecord>.Empty;

			var candidates = new List<IMediaRecord>();
			foreach (var caseRecord in records)
			{
				switch (caseRecord)
				{
					// Both patterns share one body, so a script with children and a scene attached
					// to a designation are each added as the record itself.
					case IScriptRecord script when script.HasChildren:
					case ISceneRecord scene when scene.Attachment is Designation:
						candidates.Add((IMediaRecord)caseRecord);
						break;
					case Notebook notebook when notebook.Attachment is IScriptRecord script && script.HasChildren
						|| notebook.Attachment is ISceneRecord notebookScene && notebookScene.Attachment is Designation:
						candidates.Add(notebook.Attachment);
						break;
				}
			}

			var vm = _removeOverlappingDesignationsModelFactory.Invoke();

			vm.DoNotSave = doNotSave;
			vm.Records = candidates.ToReadOnly();
			var result = await vm.ShowDialog();
			// When the dialog isn't confirmed, the collected candidates are returned as script
			// records instead of the dialog's result.
			if (result != true)
				return candidates.ToReadOnly<IScriptRecord>();

			return vm.ScriptsWithOverlapsRemoved;
		}

		/// <summary>
		/// The segment is matched by the first line's VideoId against each segment limit's XmlId.
		/// The match has its children loaded. Empty input or no match gives null.
		/// </summary>
		public async Task<DepositionSegment?> GetFirstSegment(Deposition deposition, IReadOnlyArray<TranscriptLine> transcriptLines)
		{
			if (transcriptLines.Count == 0)
				return null;

			int firstTranscriptVideoId = transcriptLines[0].VideoId;

			await deposition.LoadChildren(OblaRoContext.Repository);
			var segment = deposition.Children.FirstOrDefault(c => c.Limit?.XmlId == firstTranscriptVideoId);

			if (segment != null)
				await segment?.LoadChildren(OblaRoContext.Repository);

			return segment;
		}

		/// <summary>
		/// Loads the deposition's segments before the synchronous search.
		/// </summary>
		public async Task<DepositionSegment?> FindSegment(PageLine pageLine, Deposition deposition)
		{
			await deposition.LoadChildren(OblaRoContext.Repository);
			return FindSegment(pageLine, deposition.Children.ReadOnly);
		}

		/// <summary>
		/// For each distinct deposition among the segments' parents, finds pageLine in that
		/// deposition's transcript lines. It takes that line's VideoId and returns the segment of
		/// the same deposition whose limit XmlId matches. A deposition whose lines can't be loaded
		/// or lack pageLine ends the search with null.
		/// </summary>
		public DepositionSegment? FindSegment(PageLine pageLine, IReadOnlyArray<DepositionSegment> segments)
		{
			var case_ = OblaRoContext.Case;
			if (case_ == null)
				return null;

			var depos = segments.SelectDistinctToArray(s => s.Parent);

			for (int j = 0; j < depos.Length; j++)
			{
				var depo = depos[j];

				if (!depo.TryGetTranscriptLines(case_, out var lines))
					return null;

				int index = lines.FindLineIndex(pageLine);
				if (index < 0)
					return null;

				var line = lines[index];
				var segment = segments.FirstOrDefault(
					s => (s.Parent?.IsEquivalent(depo) ?? false)
						&& s.Limit?.XmlId == line.VideoId);
				if (segment != null)
					return segment;
			}

			return null;
		}

		public bool TryGetTimeRange(Deposition deposition, PageLineRange pageLineRange, out TimeRange timeRange, out TimeSpan maxLineTime)
		{
			// Both out values are set before any early return, so callers always get Empty and
			// Zero on failure.
			maxLineTime = TimeSpan.Zero;

			timeRange = TimeRange.Empty;
			if (!deposition.TryGetTranscriptLines(OblaRoContext.Case, out var lines))
				return false;

			int beginIndex = lines.FindLineIndex(pageLineRange.Begin);
			int endIndex = lines.FindLineIndex(pageLineRange.End);
			if (beginIndex < 0 || endIndex < 0)
				return false;

			// Ends in different video segments have no single continuous time range, so the method
			// fails.
			if (FindSegment(pageLineRange.Begin, deposition.Children.ReadOnly) != FindSegment(pageLineRange.End, deposition.Children.ReadOnly))
				return false;

			for (int k = beginIndex; k <= endIndex; k++)
			{
				var line = lines[k];
				var maxCurLineTime = line.Duration;
				if (maxCurLineTime > maxLineTime)
					maxLineTime = maxCurLineTime;
			}

			timeRange = new TimeRange(
				lines[beginIndex].VideoStartTime,
				lines[endIndex].VideoStopTime);

			return true;
		}

		/// <summary>
		/// Groups the lines by VideoId in ascending order. For each group it creates a designation
		/// under the group's segment and a scene that shows it. The scenes are inserted into the
		/// script at consecutive positions from index. With index 2 and lines whose VideoIds are 7,
		/// 7 and 8, two scenes land at positions 2 and 3.
		/// </summary>
		public async Task<IReadOnlyArray<ISceneRecord>> InsertDesignationScenes(
			int index,
			IScriptRecord script,
			Deposition deposition,
			Highlighter highlighter,
			IReadOnlyArray<TranscriptLine> transcriptLines)
		{
			var case_ = OblaRoContext.Case;
			var transcript = deposition.Transcript;

			// The query is deferred and is enumerated by the foreach below.
			var lineGroupIDs = transcriptLines
				.Select(s => s.VideoId)
				.Distinct()
				.OrderBy(s => s);

			// Without a case or a highlighter, nothing is created or written.
			if (case_ == null
				|| highlighter == null)
			{
				return ReadOnlyArray<ISceneRecord>.Empty;
			}

			var designationScenes = new List<ISceneRecord>();

			await script.LoadChildren(OblaRoContext.Repository);

			// Every insert and update below runs inside the repository's notify-suspension scope,
			// which ends when the using block disposes it.
			using (OblaRoContext.Repository.BeginNotifySuspensionScope(false))
			{
				foreach (var v in lineGroupIDs)
				{
					var groupLines = transcriptLines
						.Where(s => s.VideoId == v)
						.ToReadOnly();
					var firstSegment = await GetFirstSegment(
						deposition,
						groupLines);
					var firstGroupLine = groupLines.First();
					var lastGroupLine = groupLines.Last();
					// The longest line duration in the group is stored on the limit in seconds.
					var maxLineTime = groupLines.Max(l => l.Duration);

					Designation designation = firstSegment.CreateChild();
					// By default the limit spans from the group's first line start to its last
					// line stop.
					var limitRange = new TimeRange(firstGroupLine.VideoStartTime, lastGroupLine.VideoStopTime);

					// For a transcript-synched segment, the segment's own time range is shifted
					// back by its begin so that it starts at zero, and both ends of the line range
					// are constrained to it.
					if (firstSegment.IsTranscriptSynched())
					{
						var limitRange2 = firstSegment.Limit.TimeRange;
						var limitRange3 = firstSegment.Limit.TimeRange;
						var begin = limitRange3.Begin;
						var offset = limitRange2.Offset(
							begin.Negate());
						var begin2 = limitRange.Begin.Constrain(offset);
						var end = limitRange.End.Constrain(offset);
						limitRange = new TimeRange(begin2, end);
					}

					// XmlId stores the group's VideoId, which is the key GetFirstSegment and
					// FindSegment match against a segment's limit.
					Limit designationLimit =
						new Limit
						{
							StartTime = limitRange.Begin,
							StopTime = limitRange.End,
							FirstPageLine = firstGroupLine.PageLine,
							LastPageLine = lastGroupLine.PageLine,
							HighlighterId = highlighter.Id,
							XmlId = v,
							MaxLineTime = (float)maxLineTime.TotalSeconds,
						};

					// The designation is attached to its segment and named before the designation,
					// then its limit, are inserted and the segment is updated.
					designation.Limit = designationLimit;
					firstSegment.Children.Add(designation);
					designation.SetDefaultName();
					await OblaRoContext.Repository.Insert(designation);
					await OblaRoContext.Repository.Insert(designationLimit);
					await OblaRoContext.Repository.Update(firstSegment);

					// The scene gets app defaults and points at the new designation; its display
					// order is provisional until ReassignDisplayOrder runs after the loop.
					var newScene = (ISceneRecord)script.CreateChild();
					newScene.SetDefaults(OblaRoContext.AppSettings);
					newScene.Attachment = designation;
					newScene.SetParent(script);

					newScene.DisplayOrder = index + 1;
					script.Children.Insert(index, newScene);
					designationScenes.Add(newScene);
					// Advancing index keeps the new scenes in ascending VideoId order and directly
					// after each other.
					index++;
				}

				await OblaRoContext.Repository.Update(script);
				// Display orders are renumbered after all inserts, and the records whose order
				// changed are saved after the new scenes are inserted.
				var recresults = script.Children.ReassignDisplayOrder();

				await OblaRoContext.Repository.Insert(
					designationScenes.AsReadOnlyArray());
				await OblaRoContext.Repository.Update(recresults);
			}

			return designationScenes.AsReadOnlyArray();
		}

		/// <summary>
		/// Only lines in the same segment as the first line are previewed, over the span from their
		/// earliest start to their latest stop. A preview already shown is reused; otherwise a new
		/// one is created and shown first.
		/// </summary>
		public async Task PreviewDesignation(Deposition depo, IReadOnlyArray<ITranscriptLineViewModel> lines)
		{
			var firstSegment = await GetFirstSegment(depo, lines.ToItems());
			var segment = firstSegment;
			lines = lines.Where(
				l => l.Segment.IsEquivalent(segment)
			).ToReadOnly();

			float beginTime = lines.Min(s => s.Item!.VideoStart);
			float endTime = lines.Max(s => s.Item!.VideoStop);

			var preview = PreviewModel;
			if (preview?.IsShown != true)
			{
				preview = _previewModelFactory.Invoke();
				PreviewModel = preview;

				await NavigationService.Show(preview);
			}

			await preview.PlayPreview(segment, lines, beginTime, endTime);
		}

		/// <summary>
		/// When asked, extends the selection from the scene through the first later scene, itself
		/// included, whose options are not auto-advance. For scenes 3 (auto), 4 (auto), 5 (manual)
		/// and 6, starting at 3 gives 3–5. A manual start scene publishes alone. If every scene to
		/// the end auto-advances, all of them are published.
		/// </summary>
		public async Task PublishTranscriptText(ISceneRecord scene, bool includeSubsequentScenesUntilManualAdvance = false)
		{
			var scenes = scene.AsReadOnlyArrayOf(true);
			if (scenes.Any() && includeSubsequentScenesUntilManualAdvance)
			{
				var script = scene.Parent;
				await script.LoadChildren(OblaRoContext.Repository);
				var children = script.Children.ToReadOnly<ISceneRecord>();
				var sceneIndex = children.IndexOf(scene);
				if (sceneIndex >= 0)
				{
					// Starts at the last child, so a run that never reaches a manual scene extends
					// to the end of the script.
					int lastIndex = children.Count - 1;
					for (int j = sceneIndex; j < children.Count; j++)
					{
						var s = children[j];
						if (s.Options?.IsAutoAdvance != true)
						{
							lastIndex = j;
							break;
						}
					}

					int count = lastIndex - sceneIndex + 1;

					scenes = children.Skip(sceneIndex).Take(count).ToReadOnly();
				}
			}

			var case_ = OblaRoContext.Case;
			if (scenes.Count == 0 || case_ == null)
				return;

			var ranges = new List<ScrollingTextRange>();

			// Only scenes attached to designations add text ranges, but the undo caption still
			// names the first and last scene of the selection.
			foreach (var s in scenes)
			{
				if (s.Attachment is Designation designation)
				{
					var lines = designation.GetDesignationLines(case_);
					ranges.Add(new ScrollingTextRange(lines, s));
				}
			}

			var undoCaption = scenes.Count == 1
				? $"Publish '{scenes.First().Barcode}' as Text"
				: $"Publish '{scenes.First().Barcode}' to '{scenes.Last().Barcode}' as Text";

			await PublishTranscriptText(ranges.AsReadOnlyArray(), undoCaption);
		}

		/// <summary>
		/// Publishes the lines as one text range. The caption names the deposition only when every
		/// line has the same deposition id.
		/// </summary>
		public Task PublishTranscriptText(IReadOnlyArray<ITranscriptLineViewModel> lines)
		{
			if (lines.Count == 0)
				return Task.CompletedTask;

			var scrollingTextRange = new ScrollingTextRange(lines.SelectToReadOnly(l => l.Item!));
			var depoId = lines[0].Deposition?.Id;
			var undoCaption = depoId != null && lines.All(l => l.Deposition?.Id == depoId)
				? $"Publish '{depoId}' from {lines.First().PageLine} as Text"
				: $"Publish transcript text from {lines.First().PageLine}";
			return PublishTranscriptText(scrollingTextRange.AsReadOnlyArrayOf(), undoCaption);
		}

		/// <summary>
		/// Starts presenting, then fills the active pane of a new canvas with one scrolling text
		/// that users can pan and drag. The canvas is shown and the change is recorded as an
		/// undoable action.
		/// </summary>
		private async Task PublishTranscriptText(
			IReadOnlyArray<ScrollingTextRange> textRanges,
			string undoCaption)
		{
			if (textRanges.Count == 0)
				return;

			await OblaRoContext.CommandManager.Commands.Presentation.StartPresenting.Execute();
			var presentationContent = OblaRoContext.Presentation.PresentationContent;
			var drawingContext = presentationContent.CanvasContext;
			var canvas = new Canvas(drawingContext);
			var pane = canvas.ActivePane;
			var text = new ScrollingText(drawingContext)
			{
				CanUserPan = true,
				CanUserDrag = true,
			};

			text.Ranges.AddRange(textRanges);

			OblaRoContext.AppSettings.PresentationSettings.TranscriptTextSettings.CopyTo(
				text.Settings,
				true);

			var provider = MediaProvider;
			// The line height comes from measuring a single character in the configured text
			// style.
			var metrics = provider.GetTextMetrics("X", text.Settings.TextStyle);
			var lineHeight = metrics.NaturalLineHeight * Settings.ScrollingTextSettings.LineSpacing;
			var presentationHeight = OblaRoContext.AppSettings.PresentationSettings.CanvasHeight;
			// The visible line count is the canvas height over the spaced line height, rounded
			// down. With height 1080, a natural line height of 40 and spacing 1.5, each line takes
			// 60 and 18 lines fit.
			text.Settings.LineCount = (int)Math.Floor(presentationHeight / lineHeight);
			pane.Children.SetItems(text);

			var change = await presentationContent.ShowCanvas(canvas);
			OblaRoContext.Presentation.AddUndoAction(
				change,
				new UserAction(undoCaption));
		}

		/// <summary>
		/// With no lines, shows and plays the whole deposition. Otherwise it splits the lines into
		/// runs of consecutive lines in one video. Each run becomes an unsaved designation and
		/// scene in a new depo run, which is shown and then played.
		/// </summary>
		public async Task PublishImpeachment(Deposition depo, IReadOnlyArray<ITranscriptLineViewModel> lines)
		{
			await OblaRoContext.CommandManager.Commands.Presentation.StartPresenting.Execute();
			var presentationContent = OblaRoContext.Presentation.PresentationContent;

			if (lines.Count == 0)
			{
				var mediaChange = await presentationContent.ShowMedia(depo);
				OblaRoContext.Presentation.AddUndoAction(
					mediaChange,
					new UserAction(
						UserActionType.MediaShown,
						depo.Id));
				await presentationContent.Timeline.Play();
				return;
			}

			var depoRun = new DepoRun();

			// Each pass finds one run, and startIndex moves past it; the loop ends once every line
			// belongs to a run.
			int startIndex = 0;
			do
			{
				// Find next group of lines in sequence
				int startIndex2 = startIndex;
				for (int j = startIndex; j < lines.Count; j++)
				{
					// A run ends at the last line, at a change of VideoId, or at a gap in
					// LineIndex. Indexes 10, 11, 12, 20 and 21 in one video give two runs, 10–12
					// and 20–21.
					var stopAfterThis = j == lines.Count - 1
						|| lines[j].VideoId != lines[j + 1].VideoId
						|| lines[j].LineIndex != lines[j + 1].LineIndex - 1;
					if (stopAfterThis)
					{
						int count = j - startIndex2 + 1;
						var designationLines = lines.Skip(startIndex2).Take(count).ToReadOnly();
						var startTime = designationLines.First().Item!.VideoStartTime;
						var stopTime = designationLines.Last().Item!.VideoStopTime;

						var segment = await GetFirstSegment(
								depo,
								designationLines.First().Item!.AsReadOnlyArrayOf(false));

						// The designation copies the run's lines as edited lines and takes its
						// page-lines and times from the run's first and last lines.
						var newDesignation = new Designation
						{
							Parent = segment,
							UseEditedLinesForAllText = true,
							Options =
								{
									EditedLines = designationLines.ToItems().ToList(),
								},
							Limit =
								new Limit
								{
								    FirstPageLine = designationLines.First().Item!.PageLine,
								    LastPageLine = designationLines.Last().Item!.PageLine,
								    StartTime = startTime,
								    StopTime = stopTime,
								},
						};

						var scene = new DepoRunScene
						{
							Attachment = newDesignation,
						};
						depoRun.Children.Add(scene);
						startIndex = j + 1;
						break;
					}
				}
			}
			while (startIndex <= lines.Count - 1);

			// The timeline is paused before the script is shown, and play resumes a second after
			// the undo action is recorded.
			await presentationContent.Timeline.Pause();

			var change = await presentationContent.ShowScript(depoRun);
			var undoCaption = $"Publish '{depo.Id}' from {lines[0].PageLine}";
			OblaRoContext.Presentation.AddUndoAction(change, new UserAction(undoCaption));

			await Task.Delay(1000);
			await presentationContent.Timeline.Play();
		}

		/// <summary>
		/// Returns names and a date for a transcript, asking the user only when needed. A name of
		/// "_" counts as missing. A trial transcript needs only a last name; otherwise both names
		/// are needed. With those and a date present, and prompting not forced, the values are
		/// returned unchanged and not dirty.
		/// </summary>
		public async Task<TranscriptInfo?> GetTranscriptInfo(
			string? firstName,
			string? lastName,
			DateTime? date,
			string? depoId,
			bool? isTrialTranscript,
			string? transcriptPath,
			ShowUserPrompt prompt)
		{
			bool hasFirst = !string.IsNullOrWhiteSpace(firstName) && firstName != "_";
			bool hasLast = !string.IsNullOrWhiteSpace(lastName) && lastName != "_";
			bool hasDate = date != null && date.Value != default(DateTime);

			bool hasInfo = (isTrialTranscript == true && hasLast) || (hasFirst && hasLast);

			if (prompt != ShowUserPrompt.Always
				&& hasInfo
				&& hasDate)
			{
				if (isTrialTranscript == true)
					return new TranscriptInfo(lastName!, date!.Value, false);

				return new TranscriptInfo(firstName!, lastName!, date!.Value, false);
			}

			// get names and date from file name
			string fullPath = System.IO.Path.GetFileName(transcriptPath!);
			string fileName = System.IO.Path.GetFileNameWithoutExtension(fullPath);
			GetDeponentNameAndDate(
				fileName,
				out var strFirst,
				out var strLast,
				out var strDate);

			// Without prompting, missing values are filled from the file name and the result is
			// always marked dirty. A file name without a date leaves the default DateTime.
			if (prompt == ShowUserPrompt.Never)
			{
				if (!hasFirst)
					firstName = strFirst;
				if (!hasLast)
					lastName = strLast;
				if (!hasDate)
					date = strDate;

				return new TranscriptInfo(firstName!, lastName!, date!.Value, true);
			}

			IEditTranscriptNameDateViewModel vm = CreateEditNameDateDialog();
			vm.Path = fullPath;
			vm.IsTrialTranscript = isTrialTranscript == true;
			// The trial transcript name defaults to the deposition id, or the bare file name when
			// there is none.
			vm.TrialTranscriptName = depoId ?? fileName;

			vm.DeponentFirstName = hasFirst ? firstName! : strFirst;
			vm.DeponentLastName = hasLast ? lastName! : strLast;
			vm.Date = hasDate ? date!.Value : strDate;

			var result = await vm.ShowDialog();
			// A cancelled dialog returns null.
			if (result != true)
				return null;

			// The result is dirty when it is a trial transcript or any edited value differs from
			// what the caller passed in.
			var dirty = vm.IsTrialTranscript
				|| vm.Date != date
				|| vm.DeponentFirstName != firstName
				|| vm.DeponentLastName != lastName;

			return vm.IsTrialTranscript
			   ? new TranscriptInfo(vm.TrialTranscriptName!, vm.Date, dirty)
			   : new TranscriptInfo(vm.DeponentFirstName!, vm.DeponentLastName!, vm.Date, dirty);
		}

		/// <summary>
		/// if transaction passed, ensure CommitTransaction or RollbackTransaction are called after using transaction
		/// </summary>
		public async Task<bool> UpdateDesignation(Designation designation, IReadOnlyArray<TranscriptLine> lines, bool doNotConfirmLinkRange = false, ITransaction? txn = null)
		{
			// Links outside the new lines prompt the user unless doNotConfirmLinkRange is set;
			// declining returns false with nothing changed. Otherwise edited lines outside the
			// range are dropped and MaxLineTime is recomputed. Only an end whose page-line moved
			// is retimed from its line and marked untuned, so a tuned end that stays put keeps its
			// time.
			var links = designation.Children.ReadOnly;

			if (doNotConfirmLinkRange == false
				&& !await ConfirmLinksInRange(links, lines))
			{
				return false;
			}

			// lines must not be empty; First and Last throw on an empty list.
			var firstLine = lines.First();
			var lastLine = lines.Last();

			var limit = designation.Limit!;
			var designationLines = designation.Options?.EditedLines;
			if (designationLines != null)
			{
				designationLines.RemoveEach(designationLines
					.Where(l => l.PageLine < firstLine.PageLine || l.PageLine > lastLine.PageLine)
					.ToArray());
			}

			limit.MaxLineTime = (float)lines.Max(l => l.Duration).TotalSeconds;
			if (limit.FirstPageLine != firstLine.PageLine)
			{
				limit.FirstPageLine = firstLine.PageLine;
				limit.Start = firstLine.VideoStart;
				limit.IsStartTuned = false;
			}
			if (limit.LastPageLine != lastLine.PageLine)
			{
				limit.LastPageLine = lastLine.PageLine;
				limit.Stop = lastLine.VideoStop;
				limit.IsStopTuned = false;
			}
			// Runs after the edits so that a start now later than the stop is repaired from these
			// lines.
			CorrectTimeRangeIfInvalid(designation, lines);
			designation.SetDefaultName();

			// Both upserts use txn when one is given, and the caller must commit or roll it back.
			await OblaRoContext.Repository.Upsert(designation, txn);
			await OblaRoContext.Repository.Upsert(limit, txn);

			return true;
		}

		/// <summary>
		/// Returns false when there is no limit or Start is already not after Stop. With transcript
		/// lines available, the lines overload repairs the range. Otherwise Stop is raised to Start
		/// and marked untuned: Start 40 s and Stop 35 s become 40 s and 40 s.
		/// </summary>
		public bool CorrectTimeRangeIfInvalid(Designation designation)
		{
			if (designation?.Limit is not Limit limit
				|| limit.Start <= limit.Stop)
			{
				return false;
			}

			if (designation.TryGetTranscriptLines(OblaRoContext.Case, out var lines))
				return CorrectTimeRangeIfInvalid(designation, lines);

			if (limit.Start > limit.Stop)
			{
				limit.Stop = limit.Start;
				limit.IsStopTuned = false;
			}

			designation.SetDefaultName();

			return true;
		}

		/// <summary>
		/// Sets a new page-line range and retimes the untuned ends from the transcript. Returns
		/// false when there is no limit, when the range is unchanged and not forced, or when the
		/// lines can't be loaded.
		/// </summary>
		public bool SetRange(Designation designation, PageLineRange pageLineRange, bool forceUpdateTimeIfUntuned)
		{
			if (designation?.Limit is not Limit limit)
				return false;

			var curRange = limit.PageLineRange;
			if (!forceUpdateTimeIfUntuned && curRange == pageLineRange)
				return false;

			var isStartTuned = limit.IsStartTuned;
			var isStopTuned = limit.IsStopTuned;

			limit.PageLineRange = pageLineRange;

			var hasBeginChanged = curRange.Begin != pageLineRange.Begin;
			var hasEndChanged = curRange.End != pageLineRange.End;

			// No retiming is needed when each end is either tuned or unmoved. For example, a moved
			// begin with a tuned start and an unchanged end returns true with only the page-lines
			// changed.
			if (forceUpdateTimeIfUntuned == false
				&& (isStartTuned || !hasBeginChanged)
				&& (isStopTuned || !hasEndChanged))
			{
				return true;
			}

			if (!designation.TryGetTranscriptLines(OblaRoContext.Case, out var lines))
				return false;

			int firstIndex = lines.FindLineIndex(limit.PageLineRange.Begin);
			int lastIndex = lines.FindLineIndex(limit.PageLineRange.End);
			// If either end is not found in the transcript, the new page-lines stay but the times
			// are left as they were.
			if (firstIndex < 0 || lastIndex < 0)
				return true;

			var firstLine = lines[firstIndex];
			var lastLine = lines[lastIndex];
			if (!limit.IsStartTuned)
				limit.Start = firstLine.VideoStart;
			if (!limit.IsStopTuned)
				limit.Stop = lastLine.VideoStop;

			designation.SetDefaultName();

			return true;
		}

		/// <summary>
		/// Inserts the new depo runs and their scenes, designations, limits and links. Existing
		/// depo runs whose barcodes match the new ids are first renamed to backup ids. References
		/// to them are then moved to the new runs, and the backups are deleted unless
		/// backupExistingBefore is set.
		/// </summary>
		public async Task InsertDepoRuns(
			IReadOnlyArray<DepoRun> depoRuns,
			bool backupExistingBefore = false,
			IReadOnlyArray<string>? doNotAllowBackupIds = null)
		{
			var newDepoRunIds = depoRuns.Select(d => d.Id).ToList();
			var deletedRecords = ReadOnlyArray<DepoRun>.Empty;
			using (OblaRoContext.Repository.BeginNotifySuspensionScope(false))
			{
				// Matches existing level-1 media by the new ids; only the DepoRun records among
				// them are replaced.
				var filter = new RecordRange(
					new L1BarcodeInFilter(newDepoRunIds.ToArray()));
				var allIds = await OblaRoContext.Repository.L1Media.SelectRecords(filter);
				var depoRunsToReplace = allIds.ToReadOnlyWhereOfType<DepoRun>();

				var originalIdByBackupId = await BackupDepoRuns(depoRunsToReplace, doNotAllowBackupIds);

				var newScenes = depoRuns.SelectMany(r => r.Children).ToReadOnly();
				var newDesignations = newScenes.SelectToReadOnlyWhereNotNull(r => r.Attachment as Designation);
				var newLimits = newDesignations.SelectToReadOnlyWhereNotNull(d => d.Limit);
				var newLinks = newDesignations.SelectMany(d => d.Children).ToReadOnly();

				// Every new designation must carry a limit, so designations and limits come in
				// equal numbers.
				Guard.IsTrue(newDesignations.Count == newLimits.Count, "countsAreEqual");

				// Depo runs, designations and limits are inserted first. Scenes copy their
				// designation's DatabaseId only after the designations are inserted, so the scenes
				// are saved with the values as they stand after that insert.
				await OblaRoContext.Repository.Insert(depoRuns);

				await OblaRoContext.Repository.Insert(newDesignations);
				await OblaRoContext.Repository.Insert(newLimits);
				foreach (var scene in newScenes)
				{
					scene.AttachmentDatabaseId = scene.Attachment!.DatabaseId;
				}
				await OblaRoContext.Repository.Insert(newScenes);
				await OblaRoContext.Repository.Insert(newLinks);

				if (depoRunsToReplace.Any())
				{
					await UpdateReferences(depoRunsToReplace, depoRuns, originalIdByBackupId);

					// With backupExistingBefore set, the renamed originals are kept as backups;
					// otherwise they are deleted after the suspension scope ends.
					if (backupExistingBefore == false)
					{
						// Delete all of the replaced depo runs. (The depo runs with deleted originalIds.)
						deletedRecords = depoRunsToReplace;
					}
				}
			}

			if (deletedRecords.Any())
			{
				await Task.Delay(500);

				await OblaRoContext.Repository.Delete(deletedRecords);
			}


		}

		/// <summary>
		/// Public entry point with no backup ids to exclude.
		/// </summary>
		public Task<string> GetAvailableDepoRunId(string? id = null, bool doNotCheckDatabaseIds = false)
		{
			return GetAvailableDepoRunId(id, doNotCheckDatabaseIds, null);
		}

		/// <summary>
		/// A blank id starts from "V1" without an underscore separator; any other id asks for one.
		/// Ids already in the repository with the same prefix, unless skipped, and the excluded
		/// backup ids are combined and passed to BarcodeHelper.GetFirstAvailableId.
		/// </summary>
		private async Task<string> GetAvailableDepoRunId(
			string? id,
			bool doNotCheckDatabaseIds,
			IReadOnlyArray<string>? doNotAllowBackupIds)
		{
			bool appendUnderscore = true;
			if (string.IsNullOrWhiteSpace(id))
			{
				id = "V1";
				appendUnderscore = false;
			}

			doNotAllowBackupIds = doNotAllowBackupIds ?? ReadOnlyArray<string>.Empty;

			var existingWithId = ReadOnlyArray<string>.Empty;
			if (doNotCheckDatabaseIds == false)
			{
				existingWithId = await BarcodeHelper.GetIdsWithMatchingPrefix(
					id,
					OblaRoContext.Repository);
			}

			var compositeIds = new CompositeReadOnlyArray<string>(
				new[] { existingWithId, doNotAllowBackupIds },
				singleEnumeration: true);

			return BarcodeHelper.GetFirstAvailableId(id, appendUnderscore, compositeIds);
		}

		/// <summary>
		/// Each record gets an available id derived from its id plus "_backup". The new id is
		/// recorded against the original, and all renamed records are saved in one update. The
		/// returned map goes from backup id to original id.
		/// </summary>
		private async Task<Dictionary<string, string>> BackupDepoRuns(IReadOnlyArray<DepoRun> records, IReadOnlyArray<string>? doNotAllowBackupIds)
		{
			var originalIdByBackupId = new Dictionary<string, string>();
			if (records.Any())
			{
				foreach (var depoRun in records)
				{
					var backupId = await GetAvailableDepoRunId(
						depoRun.Id + "_backup",
						doNotCheckDatabaseIds: false,
						doNotAllowBackupIds);
					originalIdByBackupId.Add(backupId, depoRun.Id);
					depoRun.Id = backupId;
				}

				await OblaRoContext.Repository.Update(records);
			}

			return originalIdByBackupId;
		}

		/// <summary>
		/// For each renamed original, finds the new depo run that took its old id. Level-2 and
		/// level-4 media and notebooks attached to the original's DatabaseId are pointed at that
		/// replacement. Originals without a replacement are left alone.
		/// </summary>
		private async Task UpdateReferences(IReadOnlyArray<DepoRun> recordsToReplace, IReadOnlyArray<DepoRun> allRecords, Dictionary<string, string> originalIdByBackupId)
		{
			if (!recordsToReplace.Any())
				return;

			var repo = OblaRoContext.Repository;

			foreach (var depoRun in recordsToReplace)
			{
				var originalId = originalIdByBackupId.ContainsKey(depoRun.Id) ? originalIdByBackupId[depoRun.Id] : "";

				var replacementDepoRun = allRecords.FirstOrDefault(d => BarcodeComparer.Default.Equals(d.Id, originalId));
				if (replacementDepoRun != null)
				{
					// IgnoreCache is set on both ranges so that these lookups read the repository
					// rather than cached records.
					var idRange = new RecordRange(
						new MediaAttachmentDatabaseIdInFilter(
							depoRun.DatabaseId))
					{
						IgnoreCache = true
					};
					var referencingL2 = (await repo.L2Media.SelectRecords(idRange))
							.ToReadOnly<IRecordWithAttachment>();
					var referencingL4 = (await repo.L4Media.SelectRecords(idRange))
						.ToReadOnly<IRecordWithAttachment>();
					idRange =
						new RecordRange(
							new NotebookAttachmentDatabaseIdInFilter(
								depoRun.DatabaseId))
						{
							IgnoreCache = true
						};
					var referencingNotebooks = await repo.Notebooks.SelectRecords(idRange);

					if (referencingL2.Any())
					{
						foreach (var recordWithId in referencingL2)
							recordWithId.Attachment = replacementDepoRun;
						await repo.Update(referencingL2);
					}

					if (referencingL4.Any())
					{
						foreach (var recordWithId in referencingL4)
							recordWithId.Attachment = replacementDepoRun;
						
						await repo.Update(referencingL4);
					}

					if (referencingNotebooks.Any())
					{
						// Only notebooks that require an attachment are repointed, and they are
						// renamed to the replacement's DatabaseId.
						foreach (var notebook in referencingNotebooks.Where(n => n.IsAttachmentRequired))
						{
							notebook.Attachment = replacementDepoRun;
							notebook.Name = replacementDepoRun.DatabaseId;
						}

						await repo.Update(referencingNotebooks);
					}
				}
			}
		}

		/// <summary>
		/// Repairs an inverted limit with the lines at its page-line bounds. Start moves down to
		/// the first line's start and Stop up to the last line's stop; if still inverted, Stop
		/// takes Start. With lines from 20 s to 30 s, Start 28 s and Stop 25 s become 20 s and 30
		/// s, both untuned.
		/// </summary>
		private bool CorrectTimeRangeIfInvalid(Designation designation, IReadOnlyArray<TranscriptLine> lines)
		{
			if (designation?.Limit is not Limit limit
				|| limit.Start <= limit.Stop)
			{
				return false;
			}

			var firstIndex = lines.FindLineIndex(limit.PageLineRange.Begin);
			var lastIndex = lines.FindLineIndex(limit.PageLineRange.End);

			// A missing end gives -1, which is below any found first index, so this single test
			// covers both missing bounds.
			if (firstIndex > lastIndex || firstIndex < 0)
				return false;

			var first = lines[firstIndex];
			var last = lines[lastIndex];

			if (limit.Start > first.VideoStart)
			{
				limit.Start = first.VideoStart;
				limit.IsStartTuned = false;
			}

			if (limit.Stop < last.VideoStop)
			{
				limit.Stop = last.VideoStop;
				limit.IsStopTuned = false;
			}

			if (limit.Start > limit.Stop)
			{
				limit.Stop = limit.Start;
				limit.IsStopTuned = false;
			}

			designation.SetDefaultName();
			return true;
		}

		/// <summary>
		/// Resolves the range to transcript line indices, shifts them by the offsets and updates
		/// with those lines. Example: offsetFromFirst 1 starts one line after range.Begin. Throws
		/// if lines can't be loaded, or if the shifted indices fall outside the lines or cross.
		/// </summary>
		public async Task<bool> UpdateDesignation(Designation designation, PageLineRange range, int offsetFromFirst = 0, int offsetFromLast = 0, ITransaction? txn = null)
		{
			if (!designation.TryGetTranscriptLines(OblaRoContext.Case, out var lines))
				throw new Exception("Failed to load transcript lines.");

			int firstIndex = lines.FindLineIndex(range.Begin) + offsetFromFirst;
			int lastIndex = lines.FindLineIndex(range.End) + offsetFromLast;
			Guard.IsTrue(firstIndex >= 0 && lastIndex <= lines.Count - 1 && firstIndex <= lastIndex, "isLinesValid");

			var rangeLines = lines.Skip(firstIndex).Take(lastIndex - firstIndex + 1).ToReadOnly();
			return await UpdateDesignation(designation, rangeLines, false, txn);
		}

		protected Task<bool> ConfirmLinksInRange(IReadOnlyArray<Link> links, IReadOnlyArray<TranscriptLine> lines)
		{
			return ConfirmLinksOutOfRange(GetLinksOutOfRange(links, lines));
		}

		/// <summary>
		/// Returns true at once when no link is out of range; otherwise it shows a warning and
		/// returns true only when the user chooses Continue.
		/// </summary>
		protected async Task<bool> ConfirmLinksOutOfRange(IReadOnlyArray<Link> linksOutOfRange)
		{
			if (linksOutOfRange.Count == 0)
				return true;

			var dialog = NavigationService.CreateMessageDialog();
			var text = linksOutOfRange.Count == 1
				? "A link is"
				: $"There are {linksOutOfRange.Count} links";
			text += $" outside of the new range.{Str.Nl2}"
				+ "Do you want to continue?";
			dialog.SetUp(text, "Warning", "Continue", "Cancel");
			dialog.ImageWarningVisible = true;
			var result = await dialog.ShowDialog();
			return result == true;
		}

		public string? Format(IReadOnlyArray<DepoRunScene> scenes, string? format)
		{
			if (scenes == null || scenes.Count == 0 || string.IsNullOrWhiteSpace(format))
				return null;

			var firstDesignation = scenes.FirstOrDefault(s => s.Attachment is Designation)?.Attachment as Designation;
			var lastDesignation = scenes.LastOrDefault(s => s.Attachment is Designation)?.Attachment as Designation
				?? firstDesignation;
			if (firstDesignation == null)
				return null;

			var transcript = firstDesignation.Parent.Parent?.Transcript;
			Guard.IsNotNull(transcript, nameof(transcript));

			string formattedName = format;
			// The split result holds the first name at index 0 and the last name at index 1.
			var first = transcript.Deponent.SplitToFirstLast(true);
			var firstName = first[0];
			var lastName = first[1];
			var firstInitial = firstName.Length > 0 ? firstName.Substring(0, 1) : "";
			var lastInitial = lastName.Length > 0 ? lastName.Substring(0, 1) : "";

			var begin = firstDesignation.Limit.PageLineRange.Begin;
			var end = lastDesignation.Limit.PageLineRange.End;

			formattedName = formattedName.Replace("[FI]", firstInitial);
			formattedName = formattedName.Replace("[LI]", lastInitial);

			formattedName = formattedName.Replace("[FN]", firstName);
			formattedName = formattedName.Replace("[LN]", lastName);

			formattedName = formattedName.Replace("[BPG]", begin.Page.ToString());
			formattedName = formattedName.Replace("[BLN]", begin.Line.ToString("00"));

			formattedName = formattedName.Replace("[EPG]", end.Page.ToString());
			formattedName = formattedName.Replace("[ELN]", end.Line.ToString("00"));

			return formattedName;
		}

		/// <summary>
		/// Groups the run's scenes and copies each group into a new depo run. SplitAll gives one
		/// scene per run. SplitOnAutoAdvance starts a new run after each scene that is not
		/// auto-advance, so A(auto), B, C(auto), D, E become [A,B], [C,D], [E]. Each group gets the
		/// next available id, a formatted name and an equal share of the progress.
		/// </summary>
		public async Task<IReadOnlyArray<DepoRun>> SplitDepoRun(DepoRun depoRun, DepoRunSplitMethod method, string? startingId, string? nameFormat, IExecutionStatus status)
		{
			await depoRun.LoadChildren(OblaRoContext.Repository);

			var allScenes = depoRun.Children.ReadOnly;
			if (allScenes.Count == 0)
				return ReadOnlyArray<DepoRun>.Empty;

			var sceneList = new List<DepoRunScene>();
			// The first list is created up front, and the Count check keeps the first scene from
			// starting a new group.
			var sceneLists = new List<List<DepoRunScene>> { sceneList };
			for (int i = 0; i < allScenes.Count; i++)
			{
				var scene = allScenes[i];

				if (sceneList.Count > 0
					&& (method == DepoRunSplitMethod.SplitAll
						|| (method == DepoRunSplitMethod.SplitOnAutoAdvance
						&& !sceneList.Last().GetOptions<SceneOptions>(true).IsAutoAdvance)))
				{
					sceneList = new List<DepoRunScene>();
					sceneLists.Add(sceneList);
				}

				sceneList.Add(scene);
			}

			var newDepoRuns = new List<DepoRun>();

			using (OblaRoContext.Repository.BeginNotifySuspensionScope(false))
			{
				startingId = BarcodeHelper.CleanBarcode(startingId);
				var currentId = await BarcodeHelper.GetFirstAvailableId(
					startingId,
					false,
					OblaRoContext.Repository);

				float progressEach = 1f / sceneLists.Count;
				foreach (var scenesForNewDepoRun in sceneLists)
				{
					var scenes = scenesForNewDepoRun.AsReadOnlyArray();
					var depoRunWithoutChildren = new DepoRun
					{
						Id = currentId,
						Name = Format(scenes, nameFormat),
					};
					newDepoRuns.Add(depoRunWithoutChildren);

					var localStatus = status.ToRange(progressEach);
					await AddNewDepoRun(
						scenes,
						depoRunWithoutChildren,
						false,
						localStatus);

					// The current id is excluded first to move past it, and the result is then
					// checked against the repository.
					currentId = BarcodeHelper.GetFirstAvailableId(currentId, false, currentId.AsReadOnlyArrayOf());
					currentId = await BarcodeHelper.GetFirstAvailableId(currentId, false, OblaRoContext.Repository);
				}
			}

			return newDepoRuns.AsReadOnlyArray();
		}

		/// <summary>
		/// Builds the id from the first designation's deponent initials and first page-line, takes
		/// the first available variant, and clones the scenes with a rename prompt. Returns null
		/// when no scene has a designation.
		/// </summary>
		public async Task<DepoRun?> CreateNewDepoRun(IReadOnlyArray<ISceneRecord> scenesToClone, IExecutionStatus status)
		{
			Designation? designation = scenesToClone
				.FirstOrDefault(s => s.Attachment is Designation)?
				.Attachment as Designation;

			if (designation == null)
				return null;

			var transcript = designation.Parent.Parent?.Transcript;
			Guard.IsNotNull(transcript, nameof(transcript));

			var deponent = transcript.Deponent.GetLastFirstInitials(null, true);
			var limit = designation.Limit;
			var id = limit.FirstPgLn;
			var availableId = await BarcodeHelper.GetFirstAvailableId(
				$"{deponent!}-{id}",
				true,
				OblaRoContext.Repository);

			var newDepoRun = new DepoRun { Id = availableId };

			return await AddNewDepoRun(scenesToClone, newDepoRun, true, status);
		}

		/// <summary>
		/// A link with no record and the link hidden, which marks it Unlink instead of attaching
		/// anything.
		/// </summary>
		public Task<Link> InsertClearLink(
			Designation designation,
			TranscriptLine line,
			TimeSpan? position = null)
		{
			return InsertLink(
				designation,
				line,
				null,
				true,
				false,
				false,
				false,
				position);
		}

		/// <summary>
		/// A depo run record is replaced by its first scene before linking. The start is position
		/// or the line's start, kept inside the designation's range inset by LinkPadding. With a
		/// range of 10–40 s and padding 0.5 s, 9 s becomes 10.5 s and 45 s becomes 39.5 s.
		/// </summary>
		public async Task<Link> InsertLink(
			Designation designation,
			TranscriptLine line,
			IMediaRecord? record,
			bool hideLink = false,
			bool hideText = false,
			bool hideVideo = false,
			bool splitScreen = false,
			TimeSpan? position = null)
		{
			await designation.LoadChildren(OblaRoContext.Repository);
			if (record is IL1Media depoRun)
			{
				await depoRun.LoadChildren(OblaRoContext.Repository);
				var firstScene = await ((IParentRecord)depoRun).GetChildAt(0, OblaRoContext.Repository);
				record = (IMediaRecord)firstScene;
			}

			var newLink = designation.CreateChild();
			var newLinkOptions = newLink.GetOptions<LinkOptions>(true);
			newLink.StartTime = position ?? line.VideoStartTime;
			newLink.PageLine = line.PageLine;
			if (hideLink)
			{
				newLinkOptions.Unlink = true;
			}
			else
			{
				newLink.Attachment = record;
			}
			newLinkOptions.HideText = hideText;
			newLinkOptions.HideVideo = hideVideo;
			newLinkOptions.IsSplitScreen = splitScreen;

			var padding = OblaRoContext.AppSettings.DesignationSettings.LinkPadding;
			if (newLink.StartTime < designation.TimeRange.Begin + padding)
				newLink.StartTime = designation.TimeRange.Begin + padding;
			else if (newLink.StartTime > designation.TimeRange.End - padding)
				newLink.StartTime = designation.TimeRange.End - padding;

			newLink.SetDefaultName();

			using (designation.BeginNotifySuspensionScope(true))
			{
				// After adding, the children are sorted by start time, and the records whose order
				// changed are saved along with the new link and the designation.
				designation.Children.Add(newLink);
				var recordsToUpdate = designation
					.SortChildenByStartTime();

				using (OblaRoContext.Repository.BeginNotifySuspensionScope(false))
				{
					await OblaRoContext.Repository.Insert(newLink);
					await OblaRoContext.Repository.Update(designation);
					await OblaRoContext.Repository.Update(recordsToUpdate);
				}
			}

			return newLink;
		}

		/// <summary>
		/// Clones every designation scene into depoRun, optionally after a rename dialog. Each
		/// clone gets a new designation on the old one's segment, a cloned limit and links, and a
		/// scene numbered from 1. Everything is written in one transaction. Returns null when no
		/// scene carries a designation.
		/// </summary>
		protected async Task<DepoRun?> AddNewDepoRun(IReadOnlyArray<ISceneRecord> scenesToClone, DepoRun newDepoRunWithoutChildren, bool promptForRename, IExecutionStatus status)
		{
			// assume all will have the same transcript for naming
			var designation = scenesToClone
				.Select(s => s.Attachment as Designation)
				.WhereNotNull()
				.FirstOrDefault();

			if (designation == null)
				return null;

			Guard.IsNotNull(designation.Parent.Parent?.Transcript, "transcript");

			status.PercentComplete = 0.0f;
			status.Message = "Preparing...";

			bool hasBeenCancelled = false;
			var depoRun = newDepoRunWithoutChildren;

			if (promptForRename)
			{
				var commandResult = await OblaRoContext.CommandManager.Commands.EditRecords.Execute(
					new EditRecordsCommandParameter
					{
						Records = depoRun.AsReadOnlyArrayOf(),
					});
				hasBeenCancelled = commandResult.IsCancelled;
			}

			status.Message = "Adding designations...";
			var newDesignations = new List<Designation>(scenesToClone.Count);
			var newLimits = new List<Limit>(scenesToClone.Count);
			var newLinks = new List<Link>();
			var newScenes = new List<DepoRunScene>(scenesToClone.Count);
			var updatedSegments = new List<DepositionSegment>();

			// Preparation fills progress up to 0.66 in equal steps, 0.22 each for three scenes;
			// PercentComplete is raised only when it lags by more than 0.02.
			float prepareProgressStep = 0.66f / scenesToClone.Count;
			float prepareProgress = 0;
			status.ThrowIfCancellationRequested();
			int barcodeId = 1;
			try
			{
				// A cancelled rename goes through the same clean-up path as a later cancellation.
				if (hasBeenCancelled)
					throw new OperationCanceledException();

				foreach (var oldScene in scenesToClone)
				{
					if (!(oldScene.Attachment is Designation oldDesignation))
						continue;

					var segment = oldDesignation.Parent!;
					await segment.LoadChildren(OblaRoContext.Repository);

					var newDesignation = oldDesignation.Clone(true, true);
					// BarcodeId and DisplayOrder are reset on each clone so that the segment does
					// not get a copy of the source's numbering.
					newDesignation.BarcodeId = 0;
					newDesignation.DisplayOrder = 0;
					segment.Children.Add(newDesignation);
					newDesignations.Add(newDesignation);
					if (!updatedSegments.ContainsEquivalent(segment))
						updatedSegments.Add(segment);

					var newLimit = oldDesignation.Limit!.Clone(true, true);
					newDesignation.Limit = newLimit;
					newLimits.Add(newLimit);

					await oldDesignation.LoadChildren(OblaRoContext.Repository);
					var links = oldDesignation.Children.ReadOnly.SelectToReadOnly(l => l.Clone(true, true));
					newDesignation.Children.SetItems(links, default);
					newDesignation.Children.ReassignDisplayOrder();
					newLinks.AddRange(links);

					var newScene = depoRun.CreateChild();
					newScene.Attachment = newDesignation;
					newScene.BarcodeId = barcodeId++;
					newScene.Options = oldScene.Options?.Clone(true);
					depoRun.Children.Add(newScene);
					newScenes.Add(newScene);

					status.ThrowIfCancellationRequested();

					prepareProgress += prepareProgressStep;
					if (status.PercentComplete < prepareProgress - 0.02f)
						status.PercentComplete = prepareProgress;
				}
			}
			catch (OperationCanceledException)
			{
				// Nothing has been saved yet, so clean-up only detaches the added designations and
				// scenes in memory before the message is sent and the exception rethrown.
				using (updatedSegments.BeginNotifySuspensionScopeOnEach(true))
				using (depoRun.BeginNotifySuspensionScope(true))
				{
					foreach (var newDesignation in newDesignations)
						newDesignation.Parent?.Children.Remove(newDesignation);
					foreach (var newScene in newScenes)
						newScene.Parent?.Children.Remove(newScene);
				}

				NotificationService.SendMessage($"Cancelled creating '{depoRun.Id}'.");
				throw;
			}

			status.Message = "Saving...";
			status.PercentComplete = 0.66f;
			using (OblaRoContext.Repository.BeginNotifySuspensionScope(false))
			{
				using (var txn = await OblaRoContext.Repository.BeginTransaction())
				{
					// Designations are inserted first because scenes and limits copy values from
					// them. Limits, links, touched segments, the depo run and its scenes follow,
					// and the transaction is committed at the end.
					depoRun.Children.ReassignDisplayOrder();

					await OblaRoContext.Repository.Insert(
						newDesignations.AsReadOnlyArray(),
						txn);

					foreach (var newScene in newScenes)
					{
						var attachment = (Designation)newScene.Attachment!;
						var limit = attachment.Limit;

						newScene.AttachmentDatabaseId = attachment.DatabaseId;
						// Each limit takes its designation's L2Id and AutoId as its L2Id and L3Id.
						limit!.L2Id = attachment.L2Id;
						limit.L3Id = attachment.AutoId;
					}
					status.PercentComplete = 0.60f;

					await OblaRoContext.Repository.Insert(
						newLimits.AsReadOnlyArray(),
						txn);

					status.PercentComplete = 0.7f;
					await OblaRoContext.Repository.Insert(
						newLinks.AsReadOnlyArray(),
						txn);

					await OblaRoContext.Repository.Update(
						updatedSegments.AsReadOnlyArray(),
						txn);

					status.PercentComplete = 0.8f;
					await OblaRoContext.Repository.Insert(depoRun, txn);

					status.PercentComplete = 0.9f;
					await OblaRoContext.Repository.Insert(
						newScenes.AsReadOnlyArray(),
						txn);

					await OblaRoContext.Repository.CommitTransaction(txn);
				}
			}

			status.Message = $"Saved '{depoRun.GetLabel(null)}'";
			status.PercentComplete = 1.0f;

			NotificationService.SendMessage($"Created '{depoRun.Id}'.");

			return depoRun;
		}

		#endregion Common

		/// <summary>
		/// A deposition change clears the deposition list and promise and raises
		/// DepositionsChanged. A highlighter change does the same for highlighters; other sources
		/// are ignored.
		/// </summary>
		private Task Repository_Changing(object sender, RecordsChangedEventArgs e)
		{
			return TaskHelper.RunChecked(() =>
			{
				if (e.Source.IsSourceForType<Deposition>())
				{
					Depositions = ReadOnlyArray<Deposition>.Empty;
					using (var caseLocker = TimedLocker.Lock(SyncLock))
						_depositionsPromise = null;

					Notifier.RaiseEvent(DepositionsChanged);
				}
				else if (e.Source.IsSourceForType<Highlighter>())
				{
					Highlighters = ReadOnlyArray<Highlighter>.Empty;
					using (var caseLocker = TimedLocker.Lock(SyncLock))
						_highlightersPromise = null;

					Notifier.RaiseEvent(HighlightersChanged);
				}
			});
		}

		/// <summary>
		/// Clears both lists and promises before the case switch, so no load for the old case is
		/// shared with callers in the new one.
		/// </summary>
		private void OblaRoContext_CaseChanging(object sender, ChangeEventArgs<Case> e)
		{
			Highlighters = ReadOnlyArray<Highlighter>.Empty;
			Depositions = ReadOnlyArray<Deposition>.Empty;

			using (var caseLocker = TimedLocker.Lock(SyncLock))
			{
				_depositionsPromise = null;
				_highlightersPromise = null;
			}
		}

		/// <summary>
		/// Raises both change events, then preloads highlighters after three seconds if the case
		/// has not changed again; failures of that task are logged rather than thrown.
		/// </summary>
		private void OblaRoContext_CaseChanged(object sender, ChangeEventArgs<Case> e)
		{
			Notifier.RaiseEvent(HighlightersChanged);
			Notifier.RaiseEvent(DepositionsChanged);

			_ = Task.Run(async () =>
			{
				await Task.Delay(3000);
				if (OblaRoContext.Case == e.Value)
					await GetHighlighters();
			}).HandleFaulted(LogAspect.Tasks_BackgroundOperation);
		}

		private bool TryFindMergeable(ISceneRecord scene, List<ISceneRecord> mergeCandidates, out ISceneRecord? mergeable, out bool isMergeableBefore)
		{
			mergeable = null;
			isMergeableBefore = false;

			if (scene.Attachment is not Designation designation
				|| designation.Limit is not Limit limit)
			{
				return false;
			}

			var transcript = designation.Parent?.Parent?.Transcript;
			if (transcript == null)
				return false;

			if (limit.FirstPageLine.Page > transcript.PageLineRange.BeginPage
				&& limit.FirstPageLine.Line == 1)
			{
				var mergeableEndPageline = new PageLine(limit.FirstPageLine.Page - 1, transcript.LinesPerPage);

				var mergeables = mergeCandidates.Where(a =>
					(a.Attachment as Designation)?.Limit.HighlighterId == limit.HighlighterId
					&& (a.Attachment as Designation)?.Limit.LastPageLine == mergeableEndPageline
					&& (a.Attachment as Designation)?.Parent?.IsEquivalent(designation.Parent) == true
				).ToReadOnly();

				// Two or more matches are ambiguous, so the before case falls through to the after
				// case and may end with false.
				if (mergeables.Count == 1)
				{
					mergeable = mergeables[0];
					isMergeableBefore = true;
					return true;
				}
			}

			if (limit.LastPageLine.Page < transcript.PageLineRange.EndPage
				&& limit.LastPageLine.Line == transcript.LinesPerPage)
			{
				var mergeableBeginPageline = new PageLine(limit.LastPageLine.Page + 1, 1);

				var mergeables = mergeCandidates.Where(a =>
					(a.Attachment as Designation)?.Limit.HighlighterId == limit.HighlighterId
					&& (a.Attachment as Designation)?.Limit.FirstPageLine == mergeableBeginPageline
					&& (a.Attachment as Designation)?.Parent?.IsEquivalent(designation.Parent) == true
				).ToReadOnly();

				if (mergeables.Count == 1)
				{
					mergeable = mergeables[0];
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Splits the name on commas and spaces. A token that parses as a date with a year from
		/// 1951 to 2099 is a date; any other non-empty token is a name. The first name token
		/// becomes the last name and the second the first name. "Lastname, Firstname" yields those
		/// two, and the empty token between the separators is skipped.
		/// </summary>
		private static void GetDeponentNameAndDate(string? strName, out string? firstName, out string? lastName, out DateTime date)
		{
			firstName = string.Empty;
			lastName = string.Empty;
			date = default;

			if (string.IsNullOrWhiteSpace(strName))
				return;

			var separators = new[] { ',', ' ' };
			var names = new List<string>();
			var dates = new List<DateTime>();
			foreach (var part in strName!.Split(separators))
			{
				// DateTime.TryParse uses the current culture, so which tokens count as dates
				// depends on it.
				if (DateTime.TryParse(part, out var parsedDate) && parsedDate.Year > 1950 && parsedDate.Year < 2100)
					dates.Add(parsedDate);
				else if (part.Length > 0)
					names.Add(part);
			}

			lastName = names.FirstOrDefault();
			firstName = names.Skip(1).FirstOrDefault();
			date = dates.FirstOrDefault();
		}

		/// <summary>
		/// Changes only designations whose ScrollText flag differs from isVisible. It saves them in
		/// one update and returns whether any changed.
		/// </summary>
		public async Task<bool> SetScrollingTextVisible(IReadOnlyArray<Designation> designations, bool isVisible)
		{
			var updatedDesignations = new List<Designation>();

			foreach (var designation in designations)
			{
				if (designation.Options?.ScrollText == true && !isVisible)
				{
					designation.GetOptions<DesignationOptions>(true).ScrollText = false;
					updatedDesignations.Add(designation);
				}
				else if (designation.Options?.ScrollText != true && isVisible)
				{
					designation.GetOptions<DesignationOptions>(true).ScrollText = true;
					updatedDesignations.Add(designation);
				}
			}

			if (updatedDesignations.Count > 0)
			{
				await OblaRoContext.Repository.Update(
					updatedDesignations.AsReadOnlyArray());
				this.NotificationService.SendMessage("Updated designations.");
				return true;
			}

			return false;
		}

		/// <summary>
		/// Updates only limits with a different highlighter. After saving, the message is sent only
		/// if the id is found among the loaded highlighters.
		/// </summary>
		public async Task<bool> SetHighlighter(IReadOnlyArray<Designation> designations, int highlighterId)
		{
			var updatedLimits = new List<Limit>();

			foreach (var designation in designations)
			{
				if (designation.Limit.HighlighterId != highlighterId)
				{
					designation.Limit.HighlighterId = highlighterId;
					updatedLimits.Add(designation.Limit);
				}
			}

			if (updatedLimits.Count > 0)
			{
				await OblaRoContext.Repository.Update(
					updatedLimits.AsReadOnlyArray());
				var highlighters = await GetHighlighters();
				var highlighter = highlighters.FirstOrDefault(h => h.Id == highlighterId);
				if (highlighter != null)
				{
					this.NotificationService.SendMessage($"Assigned highlighter: '{highlighter.Id}. {highlighter.Description}'");
				}
				return true;
			}

			return false;
		}

		public async Task<ISceneRecord?> SplitDesignation(ISceneRecord scene, Designation designation, PageLine firstPageLineAtSplit, int offset = 0, int removeLineCountBeforeSplit = 0)
		{
			Guard.IsNotNull(scene, nameof(scene));
			Guard.IsNotNull(designation, nameof(designation));

			// Lines come from the designation's deposition, and the code throws when they can't be
			// loaded.
			if (!designation.Parent.Parent.TryGetTranscriptLines(OblaRoContext.Case, out var lines))
				throw new Exception("Failed to load transcript lines.");

			var limit = designation.Limit!;
			var segment = designation.Parent!;
			var script = scene.Parent;
			var splitIndex = script.Children.IndexOf(scene);

			Guard.IsNotNull(limit, nameof(limit));
			Guard.IsNotNull(segment, nameof(segment));
			Guard.IsNotNull(script, nameof(script));
			Guard.IsBetween(0, script.ChildCount - 1, splitIndex, "splitIndex");

			int bottomNewStartIndex = lines.FindLineIndex(firstPageLineAtSplit) + offset;
			int oldStopIndex = lines.FindLineIndex(designation.Limit!.LastPageLine);
			Guard.IsBetween(1, lines.Count - 1, bottomNewStartIndex, "bottomNewStart"); // Can't be the first line

			int oldStartIndex = lines.FindLineIndex(designation.Limit!.FirstPageLine);
			int topNewStopIndex = bottomNewStartIndex - removeLineCountBeforeSplit - 1;
			Guard.IsBetween(0, lines.Count - 2, topNewStopIndex, "topNewStop");   // Can't be the last line

			// line index bounds
			var topLines = lines.Skip(oldStartIndex).Take(topNewStopIndex - oldStartIndex + 1).ToReadOnly();
			var bottomLines = lines.Skip(bottomNewStartIndex).Take(oldStopIndex - bottomNewStartIndex + 1).ToReadOnly();
			if (topLines.IsEmpty || bottomLines.IsEmpty)
			{
				throw new ArgumentException("The split specified would create an empty list.");
			}

			var bottomFirstLine = bottomLines.First();

			// link lists
			var topChildren = designation.Children.Where(d => d.PageLine < bottomFirstLine.PageLine).ToReadOnly();
			var bottomChildren = designation.Children.Where(d => d.PageLine >= bottomFirstLine.PageLine).ToReadOnly();

			// Find potential line range collisions
			var d1r = GetLinksOutOfRange(topChildren, topLines);
			var d2r = GetLinksOutOfRange(bottomChildren, bottomLines);
			var out_of_range = ReadOnlyArray.Create(d1r, d2r);
			// Out-of-range links from both halves prompt once; cancelling returns null before
			// anything is changed.
			if (await ConfirmLinksOutOfRange(out_of_range) == false)
				return null;

			// The bottom half gets its own copy of the edited lines; UpdateDesignation then trims
			// each half's list to its own range.
			var editedLines = designation.Options?.EditedLines;
			if (editedLines != null && editedLines.Count > 0)
				editedLines = editedLines.ToList();

			using (script.BeginNotifySuspensionScope(false))
			using (OblaRoContext.Repository.BeginNotifySuspensionScope(false))
			{
				await segment.LoadChildren(OblaRoContext.Repository);

				// create new designation to hold the second half of the selection (the bottom half)
				var top = designation;
				// The bottom half gets a clone of the limit, and links at or after the split line
				// move to it from the top.
				var bottom = segment.CreateChild();
				bottom.Limit = limit.Clone(true, true);
				top.Children.RemoveRange(bottomChildren);

				// Both designation updates, the link moves, the new scene and the renumbered
				// display orders share one transaction. Links are not confirmed again here, since
				// the user already answered above.
				using (var txn = await OblaRoContext.Repository.BeginTransaction())
				{
					await UpdateDesignation(top, topLines, true, txn);

					bottom.Children.AddRange(bottomChildren);
					bottom.Options = top.Options?.Clone(true);
					bottom.GetOptions<DesignationOptions>(true).EditedLines = editedLines;
					segment.Children.Add(bottom);

					await UpdateDesignation(bottom, bottomLines, true, txn);
					await OblaRoContext.Repository.Update(bottomChildren, txn);
					await OblaRoContext.Repository.Update(segment, txn);

					var bottomScene = (ISceneRecord)script.CreateChild();
					bottomScene.SetDefaults(OblaRoContext.AppSettings);
					bottomScene.Attachment = bottom;
					bottomScene.Options = scene.Options?.Clone(true);
					bottomScene.WaitSeconds = scene.WaitSeconds;
					script.Children.Insert(splitIndex + 1, bottomScene);
					var updated = script.Children.ReassignDisplayOrder();

					await OblaRoContext.Repository.Insert(bottomScene, txn);
					await OblaRoContext.Repository.Update(script, txn);
					await OblaRoContext.Repository.Update(updated, txn);

					await OblaRoContext.Repository.CommitTransaction(txn);

					return bottomScene;
				}
			}
		}

		/// <summary>
		/// Returns links whose page-line falls outside the lines' lowest and highest page-lines;
		/// with no lines, every link is out of range.
		/// </summary>
		public IReadOnlyArray<Link> GetLinksOutOfRange(IReadOnlyArray<Link> links, IReadOnlyArray<TranscriptLine> lines)
		{
			Guard.IsNotNull(links, nameof(links));
			Guard.IsNotNull(lines, nameof(lines));

			if (links.Count == 0)
				return ReadOnlyArray<Link>.Empty;
			if (lines.Count == 0)
				return links;

			var minPageLine = lines.Min(l => l.PageLine);
			var maxPageLine = lines.Max(l => l.PageLine);
			return links.Where(l => l.PageLine < minPageLine || l.PageLine > maxPageLine).ToReadOnly();
		}

		/// <summary>
		/// A range covering the designation's start keeps the lines after range.End (offset 1). A
		/// range covering its end keeps the lines before range.Begin (offset -1). A range in the
		/// middle splits the designation and drops those lines: removing indices 15–17 calls
		/// SplitDesignation with offset 1 and length 3.
		/// </summary>
		public async Task<ISceneRecord?> RemoveLines(ISceneRecord scene, Designation designation, PageLineRange range)
		{
			if (!designation.TryGetTranscriptLines(OblaRoContext.Case, out var lines))
				throw new Exception("Failed to load transcript lines.");
			if (range.Begin <= designation.Limit!.FirstPageLine)
			{
				if (!await UpdateDesignation(designation, new PageLineRange(range.End, designation.Limit.LastPageLine), 1))
					return null;
				return scene;
			}
			if (range.End >= designation.Limit.LastPageLine)
			{
				if (!await UpdateDesignation(designation, new PageLineRange(designation.Limit.FirstPageLine, range.Begin), 0, -1))
					return null;
				return scene;
			}

			var index1 = lines.FindLineIndex(range.Begin);
			var length = lines.FindLineIndex(range.End) - index1 + 1;
			return await SplitDesignation(scene, designation, range.End, 1, length);
		}
	}
}
