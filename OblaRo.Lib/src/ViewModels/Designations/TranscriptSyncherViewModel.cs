/*
 * Lists the depositions that have a transcript, filtered by label, and on selection loads the
 * deposition's children through a read repository to build line and segment models with the
 * toolkit. The user selects lines and plays the active segment on the canvas timeline. Timecodes
 * are set, stepped, edited or cleared through the toolkit. After each change ValidateSync
 * refreshes SyncProblems and HasUnsavedChanges is raised until SaveTranscript writes everything
 * back. TranscriptLines, Segments and ActiveSegment are the shared state. ActiveSegment is reset
 * on reload and on disappearing, so the next play or seek shows the media again.
 */
using OblaRo.Collections;
using OblaRo.Devices;
using OblaRo.Extensions;
using OblaRo.Graphics.Animation;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Transcripts;
using OblaRo.Properties;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace OblaRo.ViewModels.Designations
{
	/// <summary>
	/// The dialog that syncs a deposition's transcript lines to its video: the playing segment's
	/// position becomes the selected line's timecode, and the toolkit spreads it to the unsynced
	/// lines around it and validates the whole transcript.
	/// </summary>
	[ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(ITranscriptSyncherViewModel))]
	public class TranscriptSyncherViewModel : CanvasViewModel, ITranscriptSyncherViewModel
	{
		#region Fields

		/// <summary>
		/// Speed changes move in quarter steps. DecreasePlaybackSpeed floors at this value, so 0.25
		/// - 0.25 = 0 becomes 0.25 and the speed never reaches zero that way.
		/// </summary>
		private const float SpeedStep = 0.25f;

		/// <summary>
		/// Starts empty rather than null, so bindings have a list before the first rebuild.
		/// </summary>
		private IReadOnlyArray<RecordOption<Deposition>> _depositions = ReadOnlyArray<RecordOption<Deposition>>.Empty;
		private Deposition _selectedDeposition;
		private ITranscriptSegmentViewModel _activeSegment;
		private ITranscriptLineViewModel _transcriptTopLine;
		private ITranscriptLineViewModel _transcriptBottomLine;
		/// <summary>
		/// Kept non-null because the setter coerces null to empty. RebuildDepositionOptions relies
		/// on filter.Length.
		/// </summary>
		private string _depositionFilter = string.Empty;
		private string _searchText = string.Empty;
		private int? _selectedPageNumber;
		private bool _suppressInstructions;
		/// <summary>
		/// OnViewAppearing recomputes this from SuppressInstructions each time the view appears.
		/// </summary>
		private bool _showInstructions = true;
		private bool _hasUnsavedChanges;
		private bool _isAlwaysOnTop = true;
		private IDisplay _shownOn;
		/// <summary>
		/// The yes caption defaults to the OK resource, not a Yes caption.
		/// </summary>
		private string _yesCaption = Resources.Caption_OK;
		private string _noCaption = Resources.Caption_No;
		private string _cancelCaption = Resources.Caption_Cancel;

		#endregion

		#region Constructors

		public TranscriptSyncherViewModel(ICaseContext caseContext, ITranscriptToolkit transcriptToolkit,
			ITimecodePromptDialogViewModel timecodePrompt, ICanvasViewModelContext canvasContext)
			: base(canvasContext)
		{
			CaseContext = caseContext;
			TranscriptToolkit = transcriptToolkit;
			TimecodePrompt = timecodePrompt;
			DisplayName = "Transcript Sync Utility";
			// HasSyncProblems is computed and has no setter, so changes to the problem list must
			// raise its notification here.
			SyncProblems.ItemsChanged += (s, e) => OnPropertyChanged(nameof(HasSyncProblems));
		}

		#endregion

		#region Properties

		protected ICaseContext CaseContext { get; }
		protected ITranscriptToolkit TranscriptToolkit { get; }
		protected ITimecodePromptDialogViewModel TimecodePrompt { get; }

		public ObservableList<ITranscriptLineViewModel> TranscriptLines { get; } = new();
		public ObservableList<ITranscriptLineViewModel> SelectedTranscriptLines { get; } = new();
		public ObservableList<ITranscriptSegmentViewModel> Segments { get; } = new();
		public ObservableList<ITranscriptSyncProblemViewModel> SyncProblems { get; } = new();

		/// <summary>
		/// Interface consumers get read-only views and cannot change the lists directly.
		/// </summary>
		IReadOnlyArray<ITranscriptLineViewModel> ITranscriptSyncherViewModel.TranscriptLines => TranscriptLines.ReadOnly;
		IReadOnlyArray<ITranscriptLineViewModel> ITranscriptSyncherViewModel.SelectedTranscriptLines => SelectedTranscriptLines.ReadOnly;
		IReadOnlyArray<ITranscriptSegmentViewModel> ITranscriptSyncherViewModel.Segments => Segments.ReadOnly;

		public bool HasSyncProblems => SyncProblems.Count > 0;

		public IReadOnlyArray<RecordOption<Deposition>> Depositions
		{
			get => _depositions;
			private set => Notifier.SetProperty(ref _depositions, value);
		}

		public Deposition SelectedDeposition
		{
			get => _selectedDeposition;
			private set => Notifier.SetProperty(ref _selectedDeposition, value);
		}

		/// <summary>
		/// The segment whose media the canvas shows; timecodes set from the timeline belong to it.
		/// </summary>
		public ITranscriptSegmentViewModel ActiveSegment
		{
			get => _activeSegment;
			private set => Notifier.SetProperty(ref _activeSegment, value);
		}

		public ITranscriptLineViewModel TranscriptTopLine
		{
			get => _transcriptTopLine;
			set => Notifier.SetProperty(ref _transcriptTopLine, value);
		}

		public ITranscriptLineViewModel TranscriptBottomLine
		{
			get => _transcriptBottomLine;
			set => Notifier.SetProperty(ref _transcriptBottomLine, value);
		}

		/// <summary>
		/// Narrows the deposition list to those whose label holds this text.
		/// </summary>
		public string DepositionFilter
		{
			get => _depositionFilter;
			set
			{
				// Rebuilds only when SetProperty reports that the value changed.
				if (Notifier.SetProperty(ref _depositionFilter, value ?? string.Empty))
					RebuildDepositionOptions();
			}
		}

		public string SearchText
		{
			get => _searchText;
			set => Notifier.SetProperty(ref _searchText, value ?? string.Empty);
		}

		public int? SelectedPageNumber
		{
			get => _selectedPageNumber;
			set => Notifier.SetProperty(ref _selectedPageNumber, value);
		}

		public bool SuppressInstructions
		{
			get => _suppressInstructions;
			set
			{
				// Turning suppression on hides the instructions at once. Turning it off does not
				// show them until the view appears again.
				if (Notifier.SetProperty(ref _suppressInstructions, value) && value)
					ShowInstructions = false;
			}
		}

		public bool ShowInstructions
		{
			get => _showInstructions;
			set => Notifier.SetProperty(ref _showInstructions, value);
		}

		public bool HasUnsavedChanges
		{
			get => _hasUnsavedChanges;
			set => Notifier.SetProperty(ref _hasUnsavedChanges, value);
		}

		public bool IsAlwaysOnTop
		{
			get => _isAlwaysOnTop;
			set => Notifier.SetProperty(ref _isAlwaysOnTop, value);
		}

		public IDisplay ShownOn
		{
			get => _shownOn;
			set => Notifier.SetProperty(ref _shownOn, value);
		}

		public string YesOkCaption { get => _yesCaption; set => Notifier.SetProperty(ref _yesCaption, value); }
		public string NoCaption { get => _noCaption; set => Notifier.SetProperty(ref _noCaption, value); }
		public string CancelCaption { get => _cancelCaption; set => Notifier.SetProperty(ref _cancelCaption, value); }

		public DialogResult Result { get; private set; }

		/// <summary>
		/// The first selected line drives seeking, syncing and stepping. Only ClearTimecode acts on
		/// the whole selection.
		/// </summary>
		private ITranscriptLineViewModel SelectedLine => SelectedTranscriptLines.ReadOnly.FirstOrDefault();

		#endregion

		#region Dialog

		public Task<DialogResult> ShowDialog() => NavigationService.Show(this);

		/// <summary>
		/// The result is kept once the dialog closes with it.
		/// </summary>
		public async Task<bool> TryClose(DialogResult result)
		{
			// Result changes only when the close succeeds. A refused close keeps the earlier
			// Result.
			var closed = await TryCloseInternal(result);
			if (closed)
				Result = result;
			return closed;
		}

		protected override void OnViewAppearing()
		{
			base.OnViewAppearing();
			ShowInstructions = !SuppressInstructions;
		}

		protected override void OnViewAppeared()
		{
			base.OnViewAppeared();
			// Options are built first so that SelectedDeposition can default to the first
			// deposition before the reload reads it.
			RebuildDepositionOptions();
			// Runs without awaiting. Faults are logged, not thrown.
			ReloadTranscriptLines().HandleFaulted(LogAspect.Tasks_BackgroundOperation);
		}

		protected override void OnViewDisappearing()
		{
			base.OnViewDisappearing();
			// Pauses before clearing the content. Nulling ActiveSegment makes ShowSegment prepare
			// and show the media again later.
			Content.Timeline.Pause().HandleFaulted(LogAspect.Tasks_BackgroundOperation);
			Content.Clear();
			ActiveSegment = null;
		}

		#endregion

		#region Depositions

		public void ResetFilters() => DepositionFilter = string.Empty;

		private void RebuildDepositionOptions()
		{
			var filter = DepositionFilter;
			// Matching is a case-insensitive substring test. A null label counts as empty, so any
			// non-empty filter excludes unlabeled depositions.
			var depositions = TranscriptToolkit.Depositions
				.Where(d => d.Transcript is not null)
				.Where(d => filter.Length == 0 || (d.GetLabel() ?? string.Empty).IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0);

			Depositions = depositions.SelectToReadOnly(d => RecordOption.Create(d, SelectDeposition, IsSelectedDeposition));

			// An existing selection is kept even when the filter hides it. The first option is
			// picked only when nothing is selected.
			if (SelectedDeposition is null && Depositions.FirstOrDefault() is { } first)
				SelectedDeposition = first.Value;
		}

		/// <summary>
		/// Compares by AutoId. With no selection and a null argument, both sides are null and the
		/// result is true.
		/// </summary>
		private bool IsSelectedDeposition(Deposition depo) => SelectedDeposition?.AutoId == depo?.AutoId;

		private void SelectDeposition(Deposition depo)
		{
			if (IsSelectedDeposition(depo))
				return;

			var previous = SelectedDeposition;
			SelectedDeposition = depo;
			// IsSelected is computed from IsSelectedDeposition, so the old and new options must
			// each raise their change.
			foreach (var option in Depositions)
				if (option.Value == previous || option.Value == depo)
					option.RaiseIsSelectedPropertyChanged();

			ReloadTranscriptLines().HandleFaulted(LogAspect.Tasks_BackgroundOperation);
		}

		#endregion

		#region Lines

		public async Task ReloadTranscriptLines()
		{
			// The deposition is captured once, so every await below works on the same deposition.
			var depo = SelectedDeposition;
			var lines = new List<ITranscriptLineViewModel>();
			var segments = new List<ITranscriptSegmentViewModel>();

			if (depo?.Transcript is not null)
			{
				// ChildCount is set before LoadChildren. The repository is disposed before the
				// models are built.
				using (var repo = await CaseContext.Repository.OpenRead())
				{
					depo.ChildCount = await repo.GetChildCount(depo);
					await depo.LoadChildren(repo);
				}

				// Without transcript lines both lists stay empty, which clears the view.
				if (depo.TryGetTranscriptLines(out var transcriptLines))
				{
					lines = TranscriptToolkit.CreateLineModels(transcriptLines, depo);
					segments = depo.Children.ReadOnly.Select(TranscriptToolkit.CreateSegmentModel).ToList();
				}
			}

			// Notifications on the line list are suspended while the lines, segments, selection
			// and top line are replaced together.
			using (TranscriptLines.BeginNotifySuspensionScope(false))
			{
				TranscriptLines.SetItems(lines.AsReadOnlyArray());
				Segments.SetItems(segments.AsReadOnlyArray());
				SelectedTranscriptLines.Clear();
				TranscriptTopLine = lines.FirstOrDefault();
			}

			// The old ActiveSegment is not among the new segments. The freshly loaded data counts
			// as saved before validation runs.
			ActiveSegment = null;
			HasUnsavedChanges = false;
			await ValidateSync();
		}

		public async Task SaveTranscript()
		{
			if (SelectedDeposition is not { } depo)
				return;

			// If the save throws, HasUnsavedChanges stays true.
			await TranscriptToolkit.SaveTranscript(depo, Segments.ReadOnly, TranscriptLines.ReadOnly, CaseContext.Repository);
			HasUnsavedChanges = false;
		}

		public void SelectLine(ITranscriptLineViewModel line, bool bringIntoView = false)
		{
			if (line is null)
				return;

			// Replaces any existing selection with this one line.
			SelectedTranscriptLines.SetItems(line.AsReadOnlyArrayOf());

			if (bringIntoView)
				SetTranscriptMiddleLine(line);
		}

		public void SelectPreviousTranscriptLine() => SelectLineAt((SelectedLine?.LineIndex ?? 1) - 1);

		public void SelectNextTranscriptLine() => SelectLineAt((SelectedLine?.LineIndex ?? -1) + 1);

		private void SelectLineAt(int index)
		{
			var lines = TranscriptLines.ReadOnly;
			if (index >= 0 && index < lines.Count)
				SelectLine(lines[index], true);
		}

		/// <summary>
		/// Scrolls so the line sits halfway between the top and bottom lines the view reports.
		/// </summary>
		public void SetTranscriptMiddleLine(ITranscriptLineViewModel line)
		{
			var lines = TranscriptLines.ReadOnly;
			if (line is null || lines.Count == 0)
				return;

			var visible = (TranscriptBottomLine?.LineIndex ?? 0) - (TranscriptTopLine?.LineIndex ?? 0);
			var top = Math.Max(0, Math.Min(lines.Count - 1, line.LineIndex - Math.Max(0, visible) / 2));
			TranscriptTopLine = lines[top];
		}

		public void GoToSelectedPage()
		{
			var line = TranscriptLines.ReadOnly.FirstOrDefault(l => l.Item.Page == SelectedPageNumber);
			if (line is not null)
				SelectLine(line, true);
		}

		public void FindNext() => Find(1);

		public void FindPrevious() => Find(-1);

		// Searches from the selected line onwards (or backwards), wrapping around once.
		private void Find(int step)
		{
			var lines = TranscriptLines.ReadOnly;
			if (lines.Count == 0 || string.IsNullOrWhiteSpace(SearchText))
				return;

			// With no selection, the start sits just outside the list, so the first step lands on
			// index 0 going forward or on Count - 1 going back.
			var start = SelectedLine?.LineIndex ?? (step > 0 ? -1 : lines.Count);
			for (int n = 1; n <= lines.Count; n++)
			{
				// The double modulo keeps the index non-negative. For example, Count 5, start 0
				// and step -1 give (-1 % 5 + 5) % 5 = 4. The loop runs Count times, so the
				// selected line itself is tested last.
				var i = ((start + n * step) % lines.Count + lines.Count) % lines.Count;
				if (lines[i].TryFindText(SearchText, false, false))
				{
					SelectLine(lines[i], true);
					return;
				}
			}
		}

		#endregion

		#region Syncing

		private ITranscriptSegmentViewModel GetSegment(ITranscriptLineViewModel line)
		{
			var segments = Segments.ReadOnly;
			// The line's barcode id is tried first, skipped when it is 0. Next comes the segment
			// whose page-line range holds the line, then the first segment. The result is null
			// only when there are no segments.
			return segments.FirstOrDefault(s => line.SyncInfo.SegmentBarcodeId != 0 && s.Item?.Limit?.SegmentBarcodeId == line.SyncInfo.SegmentBarcodeId)
				?? segments.FirstOrDefault(s => s.PageLineRange.Contains(line.Item.PageLine))
				?? segments.FirstOrDefault();
		}

		/// <summary>
		/// Shows the segment's media unless it is already shown.
		/// </summary>
		private async Task ShowSegment(ITranscriptSegmentViewModel segment)
		{
			// ActiveSegment is set only after the media is shown, so a failure in preparing or
			// showing keeps the previous segment.
			if (segment is null || segment == ActiveSegment)
				return;

			await segment.PrepareSegment();
			await Content.ShowMedia(segment.Item);
			ActiveSegment = segment;
		}

		public async Task SeekToSelectedLine()
		{
			if (SelectedLine is not { } line || GetSegment(line) is not { } segment)
				return;

			await ShowSegment(segment);

			// An unsynced line still gets its segment shown, but the timeline is not moved.
			if (line.IsSynced)
				await Content.Timeline.Seek(line.SyncInfo.VideoTimeRange.Begin);
		}

		/// <summary>
		/// The timeline's position becomes the selected line's timecode, and the next line is
		/// selected for the next sync.
		/// </summary>
		public async Task SetTimecode()
		{
			if (SelectedLine is not { } line)
				return;

			// The active segment is preferred because the timeline position belongs to the media
			// being shown. The line's own segment is the fallback.
			var segment = ActiveSegment ?? GetSegment(line);
			if (segment is null)
				return;

			await TranscriptToolkit.SetTimecode(Content.Timeline.Position, line, segment, TranscriptLines.ReadOnly, Segments.ReadOnly);
			HasUnsavedChanges = true;
			await ValidateSync();
			// Advancing lets repeated calls during playback sync the lines in order. On the last
			// line the selection stays put.
			SelectNextTranscriptLine();
		}

		public async Task ClearTimecode()
		{
			var lines = SelectedTranscriptLines.ReadOnly;
			if (lines.Count == 0)
				return;

			await TranscriptToolkit.ClearTimecode(lines);
			HasUnsavedChanges = true;
			await ValidateSync();
		}

		public async Task StepTimecode(TimeSpan delta)
		{
			// Only synced lines can be stepped. Going below zero is clamped; for example, 00:00:01
			// with a delta of -2 s gives 00:00:00. No upper bound is applied here.
			if (SelectedLine is not { IsSynced: true } line || GetSegment(line) is not { } segment)
				return;

			var begin = line.SyncInfo.VideoTimeRange.Begin + delta;
			if (begin < TimeSpan.Zero)
				begin = TimeSpan.Zero;

			await TranscriptToolkit.SetTimecode(begin, line, segment, TranscriptLines.ReadOnly, Segments.ReadOnly);
			HasUnsavedChanges = true;
			await ValidateSync();
			// The segment is shown and sought to the new begin so the user sees the adjusted
			// timecode.
			await ShowSegment(segment);
			await Content.Timeline.Seek(begin);
		}

		public async Task EditTimecode(ITranscriptLineViewModel vm)
		{
			if (vm is null || GetSegment(vm) is not { } segment)
				return;

			await segment.PrepareSegment();
			TimecodePrompt.Minimum = TimeSpan.Zero;
			// The upper bound is the segment's duration when that is known. The default is the
			// line's timecode, or the playhead position if the line is unsynced.
			TimecodePrompt.Maximum = segment.IsDurationSet ? segment.Duration : TimeSpan.MaxValue;
			TimecodePrompt.TimecodeValue = vm.IsSynced ? vm.SyncInfo.VideoTimeRange.Begin : Content.Timeline.Position;

			// Any answer other than Yes leaves the line unchanged.
			if (await TimecodePrompt.ShowDialog() != DialogResult.Yes)
				return;

			await TranscriptToolkit.SetTimecode(TimecodePrompt.TimecodeValue, vm, segment, TranscriptLines.ReadOnly, Segments.ReadOnly);
			HasUnsavedChanges = true;
			await ValidateSync();
		}

		public async Task ValidateSync()
		{
			var problems = await TranscriptToolkit.ValidateSync(TranscriptLines.ReadOnly, Segments.ReadOnly);
			// Replaces the problem list wholesale. HasSyncProblems is notified through the
			// constructor's handler.
			SyncProblems.SetItems(problems.AsReadOnlyArray());
		}

		#endregion

		#region Playback

		public async Task Play()
		{
			// With no active segment, the segment of the selected line, or else of the first line,
			// is shown first. With no lines at all, the timeline plays whatever it holds.
			if (ActiveSegment is null && (SelectedLine ?? TranscriptLines.ReadOnly.FirstOrDefault()) is { } line)
				await ShowSegment(GetSegment(line));

			await Content.Timeline.Play();
		}

		public Task Pause() => Content.Timeline.Pause();

		public void IncreasePlaybackSpeed() => SetPlaybackSpeed(Content.Timeline.Speed + SpeedStep);

		public void DecreasePlaybackSpeed() => SetPlaybackSpeed(Math.Max(SpeedStep, Content.Timeline.Speed - SpeedStep));

		private void SetPlaybackSpeed(float speed)
		{
			var timeline = Content.Timeline;
			// A speed change is applied only while playing. When paused, the request is dropped.
			if (timeline.PlaybackState.IsPlaying)
				timeline.SetPlaybackState(PlaybackState.Playing(speed, timeline.Position)).HandleFaulted(LogAspect.Tasks_BackgroundOperation);
		}

		#endregion
	}
}
