/*
 * Runs the designation editor screen. It keeps one active DesignationRecordSet (scene,
 * designation, segment, deposition and an optional link), shows its video on the canvas, fills the
 * link list and a short scrolling transcript window, and lets the user tune the clip start, the
 * clip stop or a link start against the timeline position before writing those times through the
 * case repository. Selection requests come from media bar messages, record events and scene
 * stepping, and all of them go through TrySetActive, which drops repeated requests and runs
 * TrySetActiveInternal as a work operation. Before the content switches, an unsaved tune position
 * is confirmed through a shared TaskCompletionSource that the mode-change handler also awaits.
 * _contentUpdateCount counts in-flight loads, is exposed as IsBusy, and holds back side effects
 * while content is being replaced.
 */
using Autofac;
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Data;
using OblaRo.Drawing;
using OblaRo.Drawing.Animation;
using OblaRo.Dto;
using OblaRo.Extensions;
using OblaRo.Messaging;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Spatial;
using OblaRo.Threading;
using OblaRo.Transcripts;
using OblaRo.Utils;
using Fit = OblaRo.Graphics.Layout.Fit;
using HorizontalAlign = OblaRo.Graphics.Layout.HorizontalAlign;
using VerticalAlign = OblaRo.Graphics.Layout.VerticalAlign;

namespace OblaRo.ViewModels.Designations
{
    /// <summary>
    /// Registered under IDesignationEditorViewModel with a single-instance scope, so one editor
    /// object and the subscriptions made in its constructor last for the whole container lifetime.
    /// </summary>
    [ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IDesignationEditorViewModel))]
    public class DesignationEditorViewModel : CanvasViewModel, IDesignationEditorViewModel
    {
        #region Fields

        /// <summary>
        /// Non-null only while TrySetActiveInternal is asking whether to save an unsaved tune
        /// position. It is read and written only under SyncLock. Its result, true to continue and
        /// false to stop, is awaited by any other load or mode change that arrives during the
        /// dialog.
        /// </summary>
        private TaskCompletionSource<bool>? _confirmSaveTcs;
        /// <summary>
        /// Builds the edit-text dialog view model for a given held case context, as EditText does
        /// once per call.
        /// </summary>
        private readonly Func<ICaseContext, IEditTranscriptTextViewModel> _editTextFactory;
        private RecordOption<Highlighter>? _selectedHighlighter;
        /// <summary>
        /// Backing field for ActiveRecordSet. It is replaced only inside TrySetActiveInternal,
        /// after the old set's events are unbound and before the new set's events are bound.
        /// </summary>
        private DesignationRecordSet _activeRecordSet;
        private ILinkViewModel? _selectedLink;

        /// <summary>
        /// Number of content loads currently running: each TrySetActiveInternal run adds one, and
        /// so does the background blank-canvas task. While it is above zero, IsBusy is true,
        /// SelectedLink does not start a new load, timeline moves do not mark the tune position
        /// unsaved, and no save confirmation is offered.
        /// </summary>
        private int _contentUpdateCount = 0;
        private bool _isScrollingTextEnabled = false;
        private bool _isDesignationVideoVisible = false;
        private bool _selectedDesignationHasVideo = false;
        private bool _selectedDesignationVideoIsMissing = false;
        private bool _isEditingPageLine = false;
        private string? _startPageText;
        private string? _startLineText;
        private string? _stopPageText;
        private string? _stopLineText;
        private string? _activeSegmentFilename;
        private float _videoZoom;
        private float _videoCenterX;
        private float _videoCenterY;
        /// <summary>
        /// Timeline position at the last scrolling-text check. It is compared with
        /// _scrollingTextRefreshInterval to throttle OnTimelinePositionChanged.
        /// </summary>
        private TimeSpan _scrollingTextRefreshLastPosition;
        /// <summary>
        /// Most recent record set passed to TrySetActive. It is stored before the load runs, so it
        /// can differ from ActiveRecordSet while a load is still in flight. Non-forced requests
        /// equivalent to it are dropped.
        /// </summary>
        private DesignationRecordSet _lastTrySetActive;
        /// <summary>
        /// Minimum timeline movement, 0.1 seconds, before OnTimelinePositionChanged re-evaluates
        /// the scrolling text.
        /// </summary>
        private TimeSpan _scrollingTextRefreshInterval = TimeSpan.FromSeconds(0.1);

        #endregion

        #region Constructors

        public DesignationEditorViewModel(
            Func<ICaseContext, IEditTranscriptTextViewModel> editTextFactory,
            ITranscriptToolkit transcriptToolkit,
            IMediaProvider mediaProvider,
            IWorkList workList,
            IDesignationEditorContext canvasContext) : base(canvasContext)
        {
            // Every TrySetActive call takes a token from this operation, which is registered on
            // the work list under the given description.
            SetActiveRecordSetOp = new WorkOperation("Load designation editor content", workList);
            // The tuning model holds the clip start, clip stop and link start times. Its reset,
            // mode-changing and mode-changed events drive timeline repositioning and the cue
            // range.
            TuningModel = CanvasContext.CreateTuningModel();
            TuningModel.TunePositionReset += TuningModel_TunePositionReset;
            TuningModel.ModeChanging += TuningModel_ModeChanging;
            TuningModel.ModeChanged += TuningModel_ModeChanged;
            _editTextFactory = editTextFactory;
            MediaProvider = mediaProvider;
            SelectedDesignationVideoIsMissing = false;
            SelectedDesignationHasVideo = false;

            // Don't allow user to manually manipulate
            IsInteractionEnabled = false;

            TranscriptToolkit = transcriptToolkit;
            DisplayName = "Designation Editor";

            // Make the timeline always reposition to center in designation editor
            TimelineModel.RepositionToCenter = true;

            // When the collections themselves are replaced, the Comparison value models need to refresh
            this.SetViewSynchronizationEnabled(DesignationLines, true);
            this.SetViewSynchronizationEnabled(Links, true);

            // Always keep selection in sync with the media bar
            ViewModelContext.AppMessenger.Register<RecordSelectionChangedMessage>(this,
                HandleRecordSelectionChanged);
        }

        #endregion

        #region Properties

        protected Services.IMediaProvider MediaProvider { get; }
        protected WorkOperation SetActiveRecordSetOp { get; }
        /// <summary>
        /// Set from the confirmation dialog's SupressConfirmation choice. Once it is true,
        /// CheckAndSaveTunePosition saves without asking and writes a log line instead.
        /// </summary>
        protected bool SuppressChangeConfirmation { get; set; }
        /// <summary>
        /// Audiovisual drawings preloaded for the next scene's segment by
        /// PreloadSegmentsForPlayback. TrySetActiveInternal reuses one of them when its media path
        /// matches the segment being shown.
        /// </summary>
        protected ReferenceHoldingList<AudiovisualDrawing> Preloaded { get; } = new();
        /// <summary>
        /// True while any content load or blank-canvas task is running, as counted by
        /// _contentUpdateCount.
        /// </summary>
        public bool IsBusy => _contentUpdateCount > 0;
        public Transcripts.ITranscriptToolkit TranscriptToolkit { get; }
        public ITuningViewModel TuningModel { get; }
        /// <summary>
        /// Set when the timeline moves away from the saved time for the current tuning mode, and
        /// cleared once a new record set has finished loading.
        /// </summary>
        public bool IsTunePositionUnsaved { get; set; }

        public ObservableList<RecordOption<Highlighter>> Highlighters { get; } = new();
        /// <summary>
        /// Highlighter chosen for the active designation. A real change is written to the
        /// designation through OnSelectedHighlighterChanged. Both the old and the new option then
        /// raise IsSelected so list items can restyle.
        /// </summary>
        public RecordOption<Highlighter>? SelectedHighlighter
        {
            get => _selectedHighlighter;
            set
            {
                if (!Notifier.SetProperty(ref _selectedHighlighter, value, out var previous))
                    return;

                // RebuildHighlighterOptions makes new option objects, so the same highlighter can
                // arrive as a different instance. In that case the field already holds the new
                // option, but nothing is saved and no notifications are raised.
                if (previous?.Value != null && previous?.Value?.Id == value?.Value?.Id)
                    return;

                // Fire-and-forget write to the repository. Faults are logged, not thrown to the
                // caller.
                OnSelectedHighlighterChanged().HandleFaulted(LogAspect.Tasks_BackgroundOperation);
                OnPropertyChanged(nameof(SelectedHighlighter));
                previous?.RaiseIsSelectedPropertyChanged();
                value?.RaiseIsSelectedPropertyChanged();
            }
        }

        public DesignationRecordSet ActiveRecordSet
        {
            get => _activeRecordSet;
            private set => Notifier.SetProperty(ref _activeRecordSet, value);
        }

        public string? ActiveSegmentFilename
        {
            get => _activeSegmentFilename;
            private set => Notifier.SetProperty(ref _activeSegmentFilename, value);
        }

        public ObservableList<ITranscriptLineViewModel> DesignationLines { get; } = new();

        public ObservableList<ILinkViewModel> Links { get; } = new();

        /// <summary>
        /// Currently selected link view model. Selecting a link that differs from the active set's
        /// link loads that link's record set, so the timeline and the tuning mode follow the list
        /// selection.
        /// </summary>
        public ILinkViewModel? SelectedLink
        {
            get => _selectedLink;
            set
            {
                // Null is refused while the list has items, so the selection can only be cleared
                // after Links is emptied, as TrySetActiveInternal does before it rebuilds the
                // list.
                if (value == null && Links.Count != 0)
                {
                    return;
                }

                if (!Notifier.SetProperty(ref _selectedLink, value, out var previous))
                    return;

                if (value != null)
                {
                    // Skipped while a load is running, so a selection made by TrySetActiveInternal
                    // itself does not start another load.
                    if (!value.Item.IsEquivalent(ActiveRecordSet.Link) && _contentUpdateCount == 0)
                    {
                        TrySetActive(value.Item).HandleFaulted(LogAspect.Tasks_BackgroundOperation);
                    }
                }

                OnPropertyChanged(nameof(SelectedLink));
            }
        }

        /// <summary>
        /// Writes the designation's ScrollText attribute through OnScrollingTextChanged. That call
        /// returns early when the value matches the saved attribute, so OnActiveDesignationChanged
        /// can assign the loaded value without a write back.
        /// </summary>
        public bool IsScrollingTextEnabled
        {
            get => _isScrollingTextEnabled;
            set
            {
                if (!Notifier.SetProperty(ref _isScrollingTextEnabled, value, out _))
                    return;

                OnScrollingTextChanged().HandleFaulted(LogAspect.Tasks_BackgroundOperation);
                OnPropertyChanged(nameof(IsScrollingTextEnabled));
            }
        }

        /// <summary>
        /// Mirrors the designation's HideVideo attribute. It is set from OnActiveDesignationChanged
        /// and after SetDesignationVideoVisible commits.
        /// </summary>
        public bool IsDesignationVideoVisible
        {
            get => _isDesignationVideoVisible;
            private set
            {
                if (!Notifier.SetProperty(ref _isDesignationVideoVisible, value, out _))
                    return;

                OnPropertyChanged(nameof(IsDesignationVideoVisible));
            }
        }

        /// <summary>
        /// True when the active segment's transcript is synced to video. A load sets it true at
        /// first and then settles it on the segment's state.
        /// </summary>
        public bool SelectedDesignationHasVideo
        {
            get => _selectedDesignationHasVideo;
            private set
            {
                if (!Notifier.SetProperty(ref _selectedDesignationHasVideo, value, out _))
                    return;

                OnPropertyChanged(nameof(SelectedDesignationHasVideo));
            }
        }

        /// <summary>
        /// True when the segment is synced to video but its media file is not found on disk.
        /// </summary>
        public bool SelectedDesignationVideoIsMissing
        {
            get => _selectedDesignationVideoIsMissing;
            private set
            {
                if (!Notifier.SetProperty(ref _selectedDesignationVideoIsMissing, value, out _))
                    return;

                OnPropertyChanged(nameof(SelectedDesignationVideoIsMissing));
            }
        }

        /// <summary>
        /// Page/line edit mode. Leaving it, whether by cancel or after a successful write, refills
        /// the four text fields from the designation's current limit. This throws away any typing
        /// that was not written.
        /// </summary>
        public bool IsEditingPageLine
        {
            get => _isEditingPageLine;
            private set
            {
                if (!Notifier.SetProperty(ref _isEditingPageLine, value, out _))
                    return;

                if (!value)
                {
                    // The Limit's FirstPageLine and LastPageLine supply the start and stop values.
                    // With no designation or limit, all four fields become null.
                    StartPageText = ActiveRecordSet.Designation?.Limit?.FirstPageLine.Page.ToString();
                    StartLineText = ActiveRecordSet.Designation?.Limit?.FirstPageLine.Line.ToString();
                    StopPageText = ActiveRecordSet.Designation?.Limit?.LastPageLine.Page.ToString();
                    StopLineText = ActiveRecordSet.Designation?.Limit?.LastPageLine.Line.ToString();
                }

                OnPropertyChanged(nameof(IsEditingPageLine));
            }
        }

        /// <summary>
        /// Only digits are kept, so typing "12a" stores "12". EndEditingPageLine later parses the
        /// value with int.TryParse, and an empty or null field fails that parse.
        /// </summary>
        public string? StartPageText
        {
            get => _startPageText;
            set
            {
                value = value.RemoveNonDigits();

                if (!Notifier.SetProperty(ref _startPageText, value, out _))
                    return;

                OnPropertyChanged(nameof(StartPageText));
            }
        }

        /// <summary>
        /// Same digit-only rule as StartPageText. The value is the line number of the range's first
        /// line.
        /// </summary>
        public string? StartLineText
        {
            get => _startLineText;
            set
            {
                value = value.RemoveNonDigits();

                if (!Notifier.SetProperty(ref _startLineText, value, out _))
                    return;

                OnPropertyChanged(nameof(StartLineText));
            }
        }

        /// <summary>
        /// Same digit-only rule. The value is the page number of the range's last line.
        /// </summary>
        public string? StopPageText
        {
            get => _stopPageText;
            set
            {
                value = value.RemoveNonDigits();

                if (!Notifier.SetProperty(ref _stopPageText, value, out _))
                    return;

                OnPropertyChanged(nameof(StopPageText));
            }
        }

        /// <summary>
        /// Same digit-only rule. The value is the line number of the range's last line.
        /// </summary>
        public string? StopLineText
        {
            get => _stopLineText;
            set
            {
                value = value.RemoveNonDigits();

                if (!Notifier.SetProperty(ref _stopLineText, value, out _))
                    return;

                OnPropertyChanged(nameof(StopLineText));
            }
        }

        /// <summary>
        /// Link returned by the most recent successful AddLink call.
        /// </summary>
        public Link? LastAddLink { get; set; }

        /// <summary>
        /// Uses SeekToOnPause when the timeline has one, else Position. During a PlayTunePosition
        /// run this is the preview origin, so the range rebuilt by TryGetPreviewCueRange matches
        /// the range that run started with. For example, tuning the clip start from 10 s with a 2 s
        /// preroll rebuilds 10–12 s, which is then compared with the timeline's CueRange.
        /// </summary>
        public bool IsPlayingPreview
        {
            get
            {
                var timeline = TimelineModel.Timeline;
                var isPlaying = timeline?.IsPlaying ?? false;
                var playPosition = timeline?.SeekToOnPause ?? timeline?.Position ?? TimeSpan.Zero;
                if (!isPlaying || !TryGetPreviewCueRange(playPosition, out var previewRange, out _))
                    return false;
                if (timeline == null)
                    return false;

                return timeline.CueRange.IsEquivalent(previewRange);
            }
        }

        public override bool IsInputFocusable => true;
        /// <summary>
        /// Zoom 1.0 shows the full frame, so any value above 1 counts as zoomed.
        /// </summary>
        public bool IsVideoZoomed => VideoZoom > 1.0f;

        /// <summary>
        /// Zoom factor of the video crop, kept between 1 and 100. A change reshapes the drawing's
        /// FitLayout through OnVideoZoomChanged, which also moves the stored center to where the
        /// crop actually ended up.
        /// </summary>
        public float VideoZoom
        {
            get => _videoZoom;
            set
            {
                // Example: 0.5 becomes 1.0 and 250 becomes 100. An out-of-range value that clamps
                // to the current value changes nothing.
                if (!Notifier.SetProperty(ref _videoZoom, value.Constrain(1.0f, 100.0f), out _))
                    return;

                // The raw, unclamped value is passed on, and OnVideoZoomChanged constrains it
                // again to the same 1–100 range.
                OnVideoZoomChanged(value);
                OnPropertyChanged(nameof(IsVideoZoomed));
                OnPropertyChanged(nameof(VideoZoom));
            }
        }

        /// <summary>
        /// Normalized horizontal center of the visible crop, from 0 to 1. OnVideoCenterChanged
        /// turns it into a crop origin that stays inside the frame.
        /// </summary>
        public float VideoCenterX
        {
            get => _videoCenterX;
            set
            {
                if (!Notifier.SetProperty(ref _videoCenterX, value.Constrain(0.0f, 1.0f), out _))
                    return;

                OnVideoCenterChanged(VideoCenterX, VideoCenterY);
                OnPropertyChanged(nameof(VideoCenterX));
            }
        }

        /// <summary>
        /// Normalized vertical center of the crop, from 0 to 1. A change also raises
        /// VideoCenterYInverse, which is derived from it.
        /// </summary>
        public float VideoCenterY
        {
            get => _videoCenterY;
            set
            {
                if (!Notifier.SetProperty(ref _videoCenterY, value.Constrain(0.0f, 1.0f), out _))
                    return;

                OnVideoCenterChanged(VideoCenterX, VideoCenterY);
                OnPropertyChanged(nameof(VideoCenterYInverse));
                OnPropertyChanged(nameof(VideoCenterY));
            }
        }

        /// <summary>
        /// Mirror of VideoCenterY: reading it when Y is 0.2 gives 0.8, and setting it to 0.3 stores
        /// 0.7 through VideoCenterY and its clamping.
        /// </summary>
        public float VideoCenterYInverse
        {
            get => 1.0f - VideoCenterY;
            set => VideoCenterY = 1.0f - value;
        }

        #endregion

        #region Methods - Public

        public Task HideDesignationVideo()
        {
            return SetDesignationVideoVisible(false);
        }

        public Task ShowDesignationVideo()
        {
            return SetDesignationVideoVisible(true);
        }

        /// <summary>
        /// Writes the hide-video flag for the active designation inside one read-write repository
        /// session and commits it. It returns without doing anything when there is no designation
        /// or no case can be held. The local property is updated only after the commit succeeds.
        /// </summary>
        public async Task SetDesignationVideoVisible(bool visible)
        {
            var designations = ActiveRecordSet.Designation
                .AsReadOnlyArrayOfWhereNotNull();

            if (designations.Count == 0)
                return;

            if (!ViewModelContext.Case.TryHold(out var caseContext))
                return;

            using (caseContext)
            using (var repo = await caseContext.Repository.OpenReadWrite())
            {
                await TranscriptToolkit.SetDesignationVideoVisible(designations, visible, repo);
                await repo.CommitChanges();

                // Set field to not fire off an hide/show event
                IsDesignationVideoVisible = visible;
            }
        }

        public Task ClearContent()
        {
            // Requests the empty record set without forcing, so a second call is dropped while the
            // empty set is still the last request.
            return TrySetActive(DesignationRecordSet.Empty, false);
        }

        /// <summary>
        /// The first call switches the tuning model into link-start mode. When link-start mode is
        /// already on, the call moves the timeline to the selected link's start time instead. Both
        /// paths ask the media bar to show the link within the active scene.
        /// </summary>
        public void SetLinkTuningActive()
        {
            if (SelectedLink?.Item is {} selectedLink)
            {
                if (!TuningModel.IsTuningLinkStart)
                {
                    TuningModel.IsTuningLinkStart = true;
                }
                else 
                {
                    TimelineModel.Position = selectedLink.StartTime;
                }

                var message = new ShowInMediaBarMessage(selectedLink, ActiveRecordSet.Scene);
                ViewModelContext.AppMessenger.SendAsync(message).HandleFaulted(LogAspect.Tasks_BackgroundOperation);
            }
        }

        /// <summary>
        /// Plays from clip start to clip stop and returns to a point chosen by the mode: the link
        /// start in link mode, the clip start in Start mode, the clip stop in Stop mode. For
        /// example, with clip 5–20 s in Stop mode, playback ends or pauses back at 20 s. The cue
        /// range that was active before is restored on pause.
        /// </summary>
        public void PlayDesignation()
        {
            var timeline = TimelineModel.Timeline;
            var clipStart = TuningModel.ClipStartTime;
            var clipStop = TuningModel.ClipStopTime;
            var linkStart = TuningModel.LinkStartTime;

            switch (TuningModel.Mode)
            {
                case TuningMode.Start:
                    linkStart = clipStart;
                    break;
                case TuningMode.Stop:
                    linkStart = clipStop;
                    break;
            }

            // A missing clip time, or a missing link start when in link mode, stops playback from
            // starting.
            if (!timeline.CanPlay || clipStart == null || clipStop == null || linkStart == null)
                return;

            // Captured before Play is called so the timeline can put back the tuning cue range
            // when paused.
            var originalCueRange = timeline.CueRange;

            timeline.Play(
                begin: clipStart.Value,
                end: clipStop.Value,
                seekToOnEnded: linkStart.Value,
                seekToOnPause: linkStart.Value,
                setCueRangeOnPause: originalCueRange)
                .HandleFaulted(LogAspect.Tasks_BackgroundOperation);
        }

        /// <summary>
        /// Toggles a short preview around the current position: it pauses when playing, otherwise
        /// it plays the range from TryGetPreviewCueRange and then seeks back to where it started.
        /// </summary>
        public async Task PlayTunePosition()
        {
            var timeline = TimelineModel.Timeline;
            if (!TuningModel.CanTuneClip || !timeline.CanPlay)
            {
                return;
            }

            if (timeline.IsPlaying)
            {
                await timeline.Pause();
            }
            else
            {
                if (!TryGetPreviewCueRange(timeline.Position, out var previewRange, out var previewOrigin))
                {
                    return;
                }

                var originalRange = timeline.CueRange;

                await timeline.Play(
                    begin: previewRange.Begin,
                    end: previewRange.End,
                    seekToOnEnded: previewOrigin,
                    seekToOnPause: previewOrigin,
                    setCueRangeOnPause: originalRange);
            }
        }

        /// <summary>
        /// Builds the preview window for the current tuning mode using the configured preroll P.
        /// Clip start plays forward, [pos, pos+P]. Link start and clip stop play up to the
        /// position, [pos−P, pos]. For link start the window is clamped into the clip: with pos 12
        /// s, P 3 s and clip start 10 s, the range is 10–12 s. When no mode is active the method
        /// returns false and leaves both outputs empty. The origin is always the position passed
        /// in.
        /// </summary>
        private bool TryGetPreviewCueRange(TimeSpan fromPosition, out TimeRange previewCueRange, out TimeSpan previewOrigin)
        {
            var preroll = OblaRoContext.AppSettings.Designations.TuningPrerollTime;
            previewCueRange = TimeRange.Empty;
            previewOrigin = TimeSpan.Zero;

            var position = fromPosition;
            TimeSpan previewBegin;
            TimeSpan previewEnd;

            if (TuningModel.IsTuningClipStart)
            {
                previewBegin = position;
                previewEnd = position + preroll;
            }
            else if (TuningModel.IsTuningLinkStart)
            {
                previewBegin = position - preroll;
                previewEnd = position;

                // A missing clip bound becomes TimeSpan.MinValue or MaxValue, so that side of the
                // clamp has no effect.
                var minimumStart = TuningModel.ClipStartTime ?? TimeSpan.MinValue;
                var maximumStop = TuningModel.ClipStopTime ?? TimeSpan.MaxValue;
                var constraint = new TimeRange(minimumStart, maximumStop);

                previewBegin = previewBegin.Constrain(constraint);
                previewEnd = previewEnd.Constrain(constraint);
            }
            else if (TuningModel.IsTuningClipStop)
            {
                previewBegin = position - preroll;
                previewEnd = position;
            }
            else
            {
                return false;
            }

            previewOrigin = position;

            previewCueRange = new TimeRange(previewBegin, previewEnd);
            return true;
        }

        /// <summary>
        /// Steps backward through the script's children from the child before the active scene,
        /// looking for the nearest scene. Example: children [A, note, B] with B active start at
        /// index 1, skip the note and reach A. The walk stops at index 0 even if that child is not
        /// a scene, in which case the cast gives null and the method returns false. A scene found
        /// without a Designation attachment also returns false; it is not skipped.
        /// </summary>
        public async Task<bool> SelectPreviousScene()
        {
            var active = ActiveRecordSet;
            if (active.IsEmpty)
                return false;

            if (!ViewModelContext.Case.TryHold(out var caseContext))
                return false;

            using (caseContext)
            {
                // The index lookup runs inside a repository read, and one is subtracted for the
                // previous child.
                var index = await caseContext.Repository.Read(r => active.Scene.GetChildIndex(r)) - 1;
                if (index < 0)
                    return false;

                while (active.Script.Children[index] is not ISceneRecord && index > 0)
                {
                    index--;
                }

                var scene = active.Script.Children[index] as ISceneRecord;
                if (scene?.Attachment is not Designation)
                {
                    return false;
                }

                // No link is passed, so the load enters clip-start tuning for the new scene.
                var set = new DesignationRecordSet(scene, null);
                if (!await TrySetActive(set, force: false))
                    return false;

                // Tell the media bar to show this designation
                var show = new ShowInMediaBarMessage(scene);
                ViewModelContext.AppMessenger.SendAsync(show).HandleFaulted(LogAspect.Tasks_BackgroundOperation);

                return true;
            }
        }

        /// <summary>
        /// Mirror of SelectPreviousScene, walking forward. The walk stops at the last child, and
        /// the method returns false when that child is not a scene carrying a Designation.
        /// </summary>
        public async Task<bool> SelectNextScene()
        {
            var active = ActiveRecordSet;
            if (active.IsEmpty)
                return false;

            if (!ViewModelContext.Case.TryHold(out var caseContext))
                return false;

            using (caseContext)
            {
                // Returns false right away when the active scene is already the script's last
                // child.
                var index = await caseContext.Repository.Read(r => active.Scene.GetChildIndex(r)) + 1;
                if (index >= active.Script.ChildCount)
                    return false;

                while (active.Script.Children[index] is not ISceneRecord && index < active.Script.ChildCount - 1)
                {
                    index++;
                }

                var scene = active.Script.Children[index] as ISceneRecord;
                if (scene?.Attachment is not Designation)
                {
                    return false;
                }

                var set = new DesignationRecordSet(scene, null);
                if (!await TrySetActive(set, force: false))
                    return false;

                // Tell the media bar to show this designation
                var show = new ShowInMediaBarMessage(scene);
                ViewModelContext.AppMessenger.SendAsync(show).HandleFaulted(LogAspect.Tasks_BackgroundOperation);

                return true;
            }
        }

        public void EnableScrollingText()
        {
            IsScrollingTextEnabled = true;
        }

        public void DisableScrollingText()
        {
            IsScrollingTextEnabled = false;
        }

        public void BeginEditingPageLine()
        {
            IsEditingPageLine = true;
        }

        /// <summary>
        /// Validates and writes the edited page/line range. It does nothing outside edit mode,
        /// without a limit, or when the deposition has no transcript lines. Unparsable fields, and
        /// start or stop points missing from the transcript, cancel editing and restore the saved
        /// values. A start placed after the stop shows a warning but keeps edit mode open so the
        /// user can correct it. An unchanged range just leaves edit mode without a write.
        /// </summary>
        public async Task EndEditingPageLine()
        {
            var record = ActiveRecordSet;
            var des = record.Designation;
            var limit = des?.Limit;
            // The designation's parent is its segment, and the segment's parent is the deposition
            // that owns the transcript.
            var deposition = des?.Parent?.Parent;

            if (!IsEditingPageLine || limit == null)
                return;

            if ((deposition?.Transcript?.Lines.Count ?? 0) == 0)
                return;

            // Check syntax of range field
            var isStartPageValid = int.TryParse(StartPageText, out var startPage);
            var isStartLineValid = int.TryParse(StartLineText, out var startLine);
            var isStopPageValid = int.TryParse(StopPageText, out var stopPage);
            var isStopLineValid = int.TryParse(StopLineText, out var stopLine);
            // Any empty or non-numeric field ends up here with no message, and cancelling refills
            // all four fields from the saved limit.
            if (!isStartPageValid || !isStartLineValid || !isStopPageValid || !isStopLineValid)
            {
                CancelEditingPageLine();
                return;
            }

            // Check that range fields exist non-blank within the transcript
            if (deposition.TryGetTranscriptLines(out var lines))
            {
                if (lines.FindLineIndex(new PageLine(startPage, startLine)) == -1)
                {
                    var message = $"The start page/line range is invalid.";
                    await NavigationService.ShowWarningDialog(message, "Invalid Page/Line Range (Start)");

                    CancelEditingPageLine();
                    return;
                }

                if (lines.FindLineIndex(new PageLine(stopPage, stopLine)) == -1)
                {
                    var message = $"The stop page/line range is invalid.";
                    await NavigationService.ShowWarningDialog(message, "Invalid Page/Line Range (Stop)");

                    CancelEditingPageLine();
                    return;
                }
            }

            var previousRange = limit.PageLineRange;
            var start = new PageLine(startPage, startLine);
            var stop = new PageLine(stopPage, stopLine);
            // Example: start 12:5 and stop 12:3 gives start > stop, so the warning appears and the
            // range stays unsaved.
            if (start > stop)
            {
                var message = $"The start page/line must fall before the stop page/line.";
                await NavigationService.ShowWarningDialog(message, "Invalid Page/Line Range");
                return;
            }

            var newRange = new PageLineRange(start, stop);
            if (newRange == previousRange)
            {
                CancelEditingPageLine();
                return;
            }

            if (!ViewModelContext.Case.TryHold(out var caseContext))
                return;

            using (caseContext)
            {
                // The toolkit applies the new range inside a repository write. Leaving edit mode
                // afterwards reloads the text fields from the limit.
                await caseContext.Repository.Write(w => TranscriptToolkit.UpdateDesignation(des, newRange, w));
                IsEditingPageLine = false;
            }
        }

        public void CancelEditingPageLine()
        {
            IsEditingPageLine = false;
        }

        /// <summary>
        /// Opens the transcript text editor for the active designation. Only a Yes result rebuilds
        /// the scrolling text with a forced reload, so the edited wording replaces the cached line
        /// view models.
        /// </summary>
        public async Task EditText()
        {
            var record = ActiveRecordSet;
            if (record.IsEmpty)
                return;

            if (!ViewModelContext.Case.TryHold(out var caseContext))
                return;

            using (caseContext)
            {
                IEditTranscriptTextViewModel editTranscriptText = _editTextFactory(caseContext);
                editTranscriptText.Designation = record.Designation;
                var closeTask = await editTranscriptText.ShowDialog();
                if (closeTask != DialogResult.Yes)
                    return;

                await RebuildScrollingTextFromTimeline(forceReloadLines: true);
            }
        }

        /// <summary>
        /// Merges the text shown in the scrolling window into the designation's EditedLines. It
        /// starts from the existing edits. For each shown line found in the transcript, it drops
        /// any earlier edit for that page/line and adds a new one only when the shown text differs
        /// from the original. Example: existing edits 3:4 and 3:5; shown 3:5 now matches the
        /// original and 3:6 is changed, giving 3:4 and 3:6. Edits for lines not shown are kept.
        /// </summary>
        public async Task SaveText()
        {
            var record = ActiveRecordSet;
            if (record.IsEmpty)
                return;

            if (!ViewModelContext.Case.TryHold(out var caseContext))
                return;

            using (caseContext)
            {
                if (!record.Deposition.TryGetTranscriptLines(out var lines))
                    return;

                var dlines = DesignationLines.ReadOnly;

                var editedLines = new List<TranscriptLine>();
                var attrEdits = record.Designation.Attributes?.EditedLines;
                if (attrEdits != null)
                {
                    editedLines.AddRange(attrEdits);
                }

                foreach (var link in dlines)
                {
                    var line = link.Item;
                    var index = lines.FindLineIndex(line.PageLine);
                    if (index >= 0)
                    {
                        editedLines.RemoveAll(e => e.PageLine == line.PageLine);

                        // The comparison uses the untrimmed text, while the stored edit holds
                        // trimmed prefix and text.
                        if (lines[index].Text != line.Text)
                        {
                            editedLines.Add(new TranscriptLine
                            {
                                PageLine = line.PageLine,
                                Prefix = line.Prefix?.Trim() ?? string.Empty,
                                Text = line.Text?.Trim() ?? string.Empty,
                                IsEdited = true,
                            });
                        }
                    }
                }

                // Sorted by the combined PgLn key so the edits stay in transcript order.
                editedLines.Sort((x, y) => Comparer<int>.Default.Compare(x.PageLine.PgLn, y.PageLine.PgLn));
                // GetAttributes is used for writing, while the read above tolerates null
                // attributes.
                record.Designation.GetAttributes().EditedLines = editedLines;

                await caseContext.Repository.Write(w => w.Save(record.Designation));
            }
        }

        /// <summary>
        /// Saves the timeline position for the active tuning mode. It returns null when nothing can
        /// be saved (no script, designation, case or selected link), false when no tuning mode is
        /// active or the specific saver rejects the position, and true on success.
        /// CheckAndSaveTunePosition treats null as success.
        /// </summary>
        public async Task<bool?> SaveTunePosition()
        {
            var record = ActiveRecordSet;
            if (record.Script == null || record.Designation == null)
                return null;

            if (!ViewModelContext.Case.TryHold(out var caseContext))
                return null;

            using (caseContext)
            {
                if (TuningModel.IsTuningClipStart)
                {
                    return await SaveTunedClipStartPosition(record.Designation, record.Script, caseContext);
                }

                if (TuningModel.IsTuningClipStop)
                {
                    return await SaveTunedClipStopPosition(record.Designation, record.Script, caseContext);
                }

                if (TuningModel.IsTuningLinkStart)
                {
                    var link = SelectedLink?.Item;
                    if (link == null)
                        return null;

                    return await SaveTunedLinkPosition(link, record.Script, caseContext);
                }
            }

            return false;
        }

        /// <summary>
        /// When the video is zoomed, writes a TreatmentDto built from the designation and the first
        /// audiovisual drawing as XML to the designation's file path, creating the folder and
        /// retrying on failure. At zoom 1 the file is deleted, so having no file stands for no
        /// zoom. The user is notified in both cases.
        /// </summary>
        public async Task SaveZoom()
        {
            var record = ActiveRecordSet;
            if (record.Script == null || record.Designation == null)
                return;

            if (!ViewModelContext.Case.TryHold(out var caseContext))
                return;

            using (caseContext)
            {
                // Determine where we'd like to write this file to
                // Only need to write the file in this case
                if (VideoZoom > 1.0f)
                {
                    string path = record.Designation.GetAbsoluteFilePath();

                    // Write out file to it's path
                    TreatmentDto dto = new TreatmentDto(record.Designation,
                        Content.DescendantMediaDrawings.OfType<AudiovisualDrawing>().FirstOrDefault());

                    OblaRoContext.FileManager.EnsureFolder(Path.GetDirectoryName(path));

                    await TaskHelper.InvokeWithRetries(() => XmlUtil.Save(dto, path, OblaRoContext.FileManager));
                }

                // Otherwise, delete it
                else
                {
                    string path = record.Designation.GetAbsoluteFilePath();
                    await ViewModelContext.FileManager.DeleteWithRetries(path);
                }

                var message = $"Saved zoom for '{record.Scene?.GetLabel()}'";
                OblaRoContext.AppMessenger.Notify(message);
            }
        }

        /// <summary>
        /// Inserts a link 100 ms after the last link's start, or after the designation start when
        /// there are no links. It copies the last link's page/line and its hide-text and hide-video
        /// flags. The time is clamped into [begin+padding, end−padding]. Example: designation 10–30
        /// s, padding 1 s, no links, start 10 s: 10.1 s is below 11 s, so the link goes at 11 s.
        /// When the designation is shorter than twice the padding, the lower bound is applied
        /// first.
        /// </summary>
        public async Task<Link?> AddLink()
        {
            var active = ActiveRecordSet;
            if (active.IsEmpty)
                return null;

            if (!ViewModelContext.Case.TryHold(out var caseContext))
                return null;

            using (caseContext)
            {
                var relativeiTime = (Links.LastOrDefault()?.Item.StartTime ?? active.StartTime) +
                                    TimeSpan.FromMilliseconds(100);
                var pageLine = Links.LastOrDefault()?.Item.PageLine ?? active.Designation.Limit.FirstPageLine;
                var isTextHidden = Links.LastOrDefault()?.Item.Attributes?.HideText == true;
                var isVideoHidden = Links.LastOrDefault()?.Item.Attributes?.HideVideo == true;
                var isSplitScreen = OblaRoContext.AppSettings.Designations.IsLinkDefaultSplitScreen;

                var padding = OblaRoContext.AppSettings.Designations.LinkPadding;
                if (relativeiTime < active.Designation.TimeRange.Begin + padding)
                {
                    relativeiTime = active.Designation.TimeRange.Begin + padding;
                }
                else if (relativeiTime > active.Designation.TimeRange.End - padding)
                {
                    relativeiTime = active.Designation.TimeRange.End - padding;
                }

                var lines = active.Designation.GetDesignationLines();
                // A page/line missing from the designation lines (index -1) falls back to the
                // first line.
                var index = lines.FindLineIndex(pageLine);
                if (index <= 0)
                    index = 0;

                var line = lines[index];
                using (var repo = await caseContext.Repository.OpenReadWrite())
                {
                    var link = await TranscriptToolkit.InsertLink(
                        active.Designation,
                        line,
                        null,
                        false,
                        isTextHidden,
                        isVideoHidden,
                        isSplitScreen,
                        relativeiTime,
                        repo);

                    // The link is committed before it is recorded as LastAddLink and returned. The
                    // designation's child events then refresh the link list.
                    await repo.CommitChanges();
                    LastAddLink = link;
                    return link;
                }
            }
        }

        /// <summary>
        /// Places a clear link with the same time rule as AddLink: 100 ms after the last link or
        /// the designation start, clamped inside the padding. It copies no hide flags from the
        /// previous link.
        /// </summary>
        public async Task AddClearLink()
        {
            var active = ActiveRecordSet;
            if (active.IsEmpty)
            {
                return;
            }

            if (!ViewModelContext.Case.TryHold(out var caseContext))
            {
                return;
            }

            using (caseContext)
            {
                var link = Links.LastOrDefault()?.Item;
                var pageLine = link?.PageLine ?? active.Designation.Limit.FirstPageLine;
                var relativeiTime = (link?.StartTime ?? active.StartTime) + TimeSpan.FromMilliseconds(100);
                var padding = OblaRoContext.AppSettings.Designations.LinkPadding;
                if (relativeiTime < active.Designation.TimeRange.Begin + padding)
                {
                    relativeiTime = active.Designation.TimeRange.Begin + padding;
                }
                else if (relativeiTime > active.Designation.TimeRange.End - padding)
                {
                    relativeiTime = active.Designation.TimeRange.End - padding;
                }

                var lines = active.Designation.GetDesignationLines();
                var index = lines.FindLineIndex(pageLine);
                if (index <= 0)
                    index = 0;

                var line = lines[index];
                using (var repo = await caseContext.Repository.OpenReadWrite())
                {
                    await TranscriptToolkit.InsertClearLink(
                        active.Designation,
                        line,
                        position: relativeiTime,
                        repo);

                    await repo.CommitChanges();
                }
            }
        }

        /// <summary>
        /// Runs the remap-media command on the active segment. When the command completes, it
        /// reloads with force, because the record set is still equivalent to the last request and
        /// would otherwise be dropped, and the new media path would not be picked up.
        /// </summary>
        public async Task RemapMedia()
        {
            var active = ActiveRecordSet;
            if (active.IsEmpty)
                return;

            var records = new RecordCommandParameter
            {
                Records = active.Segment.AsReadOnlyArrayOfWhereNotNull()
            };

            var result = await Commands.RemapMediaFiles.Execute(records);
            if (!result.IsCompleted)
                return;

            await TrySetActive(active, force: true);
        }

        #endregion

        #region Methods - Protected

        /// <summary>
        /// Writes the timeline position as the link start, but only when position ± padding stays
        /// within the clip. Example: clip 10–30 s, padding 1 s: 11–29 s is accepted and 10.5 s
        /// shows the warning. A null clip bound makes its lifted comparison false, so that side is
        /// not checked. The tuning model is updated before the link and the script are saved in one
        /// repository session.
        /// </summary>
        protected async Task<bool> SaveTunedLinkPosition(Link link, IScriptRecord script, ICaseContext caseContext)
        {
            var position = TimelineModel.Position;

            var padding = OblaRoContext.AppSettings.Designations.LinkPadding;

            // Do not allow user to set the link position this close to the start or stop
            var floor = position - padding;
            var ceiling = position + padding;
            if (floor < TuningModel.ClipStartTime || ceiling > TuningModel.ClipStopTime)
            {
                var message = $"The link position must fall between the designation start and stop times.";
                await NavigationService.ShowWarningDialog(message, "Error");
                return false;
            }

            TuningModel.LinkStartTime = position;
            TuningModel.IsLinkStartUntuned = false;

            link.TuneBegin(position);

            using (var repo = await caseContext.Repository.OpenReadWrite())
            {
                await repo.Save(link);
                await repo.Save(script);
                await repo.CommitChanges();
            }

            Log.Info($"Saved tune position for link '{link.GetLabel()}': {position}", LogAspect.Designations_Tuning);
            return true;
        }

        /// <summary>
        /// Children are loaded first so every link time is known. The new start must not pass the
        /// clip stop and must be at least one padding before the earliest link. Example: links at
        /// 15 s and 20 s with 1 s padding allow a start up to 14 s. With no links, MaxValue minus
        /// the padding leaves only the clip-stop check.
        /// </summary>
        protected async Task<bool> SaveTunedClipStartPosition(Designation designation, IScriptRecord script, ICaseContext caseContext)
        {
            var limit = designation.Limit;
            if (limit == null)
                return false;

            var position = TimelineModel.Position;

            var linkPadding = OblaRoContext.AppSettings.Designations.LinkPadding;

            await designation.LoadChildren(caseContext.Repository);
            var tuneLinkTimes = designation.Children.ReadOnly.SelectToReadOnly(l => l.StartTime);

            if (position > TuningModel.ClipStopTime)
            {
                var message = $"The start position must fall before the designation stop time.";
                await NavigationService.ShowWarningDialog(message, "Error");
                return false;
            }

            var leastLinkTime = tuneLinkTimes.DefaultIfEmpty(TimeSpan.MaxValue).Min() - linkPadding;
            if (position > leastLinkTime)
            {
                var message = $"The start position must fall on or before the first link time.";
                await NavigationService.ShowWarningDialog(message, "Error");
                return false;
            }

            TuningModel.ClipStartTime = position;
            TuningModel.IsClipStartUntuned = false;

            // After the limit is retimed, SetMaxLineTime runs, and then the limit and the script
            // are written together.
            designation.TuneBegin(position);
            designation.SetMaxLineTime();

            using (var repo = await caseContext.Repository.OpenReadWrite())
            {
                await repo.Save(limit);
                await repo.Save(script);
                await repo.CommitChanges();
            }

            Log.Info($"Saved start tune position for designation '{designation.GetLabel()}': {position}", LogAspect.Designations_Tuning);
            return true;
        }

        /// <summary>
        /// Mirror of the clip-start save, using the designation's children as they are in memory.
        /// The stop must not come before the clip start and must be at least one padding after the
        /// latest link. Example: last link at 20 s with 1 s padding needs a stop of 21 s or later.
        /// With no links, MinValue plus the padding leaves only the clip-start check.
        /// </summary>
        protected async Task<bool> SaveTunedClipStopPosition(Designation designation, IScriptRecord script, ICaseContext caseContext)
        {
            var limit = designation.Limit;
            if (limit == null)
                return false;

            var position = TimelineModel.Position;

            var linkPadding = OblaRoContext.AppSettings.Designations.LinkPadding;

            var tuneLinkTimes = designation.Children.ReadOnly.SelectToReadOnly(l => l.StartTime);

            if (position < TuningModel.ClipStartTime)
            {
                var message = $"The stop position must fall after the designation start time.";
                await NavigationService.ShowWarningDialog(message, "Error");
                return false;
            }

            var highestLinkTime = tuneLinkTimes.DefaultIfEmpty(TimeSpan.MinValue).Max() + linkPadding;
            if (position < highestLinkTime)
            {
                var message = $"The stop position must fall on or after the last link time.";
                await NavigationService.ShowWarningDialog(message, "Error");
                return false;
            }

            TuningModel.ClipStopTime = position;
            TuningModel.IsClipStopUntuned = false;

            designation.TuneEnd(position);
            designation.SetMaxLineTime();

            using (var repo = await caseContext.Repository.OpenReadWrite())
            {
                await repo.Save(limit);
                await repo.Save(script);
                await repo.CommitChanges();
            }

            Log.Info($"Saved stop tune position for designation '{designation.GetLabel()}': {position}", LogAspect.Designations_Tuning);
            return true;
        }

        /// <summary>
        /// Always succeeds: the active range is the timeline's whole range and the view is a
        /// 7-second window centered on the position. Example: at 60 s the view spans 56.5–63.5 s.
        /// </summary>
        protected override bool TryGetTimelineRanges(out TimeRange active, out TimeRange view)
        {
            var timeline = TimelineModel.Timeline;
            active = timeline.TotalRange;
            var position = timeline.Position;
            var begin = position - TimeSpan.FromSeconds(3.5f);
            var end = position + TimeSpan.FromSeconds(3.5f);
            view = new TimeRange(begin, end);
            return true;
        }

        /// <summary>
        /// On each timeline move, it first marks the tune position unsaved when it differs from the
        /// saved time. It then checks, throttled, whether the first scrolling-text line still
        /// covers the position, and rebuilds the window when it does not.
        /// </summary>
        protected override void OnTimelinePositionChanged(TimeSpan position)
        {
            var active = ActiveRecordSet;
            base.OnTimelinePositionChanged(position);

            using (BeginNotifySuspensionScopeLocked(false))
            {
                // An exact inequality, so any move away from the saved time sets the flag. This is
                // skipped during loads and when clip tuning is off.
                if (_contentUpdateCount == 0 && TuningModel.CanTuneClip && position != GetSavedTunePosition(TuningModel.Mode))
                {
                    IsTunePositionUnsaved = true;
                }
            }

            // Don't refresh values too fast
            if (Math.Abs(position.TotalSeconds - _scrollingTextRefreshLastPosition.TotalSeconds) < _scrollingTextRefreshInterval.TotalSeconds)
                return;

            // Example: last check at 12.00 s, new position 12.05 s, a difference of 0.05 s below
            // 0.1 s, so the method returned above. At 12.15 s it continues and records 12.15 s.
            _scrollingTextRefreshLastPosition = position;

            var current = DesignationLines.ReadOnly.FirstOrDefault()?.Item;
            var limit = active.Designation?.Limit;
            bool? isDesignationTextValid = null;

            // Check for excursion outside designation boundaries
            if (limit != null && current?.IsSynced == true)
            {
                // On the designation's first line, the text is valid from the clip start through
                // that line's video stop time.
                if (current.PageLine == limit.FirstPageLine)
                {
                    isDesignationTextValid = TuningModel.ClipStartTime <= position && current.VideoStopTime >= position;
                }

                if (current.PageLine == limit.LastPageLine)
                {
                    isDesignationTextValid = current.VideoStopTime <= position && TuningModel.ClipStopTime >= position;
                }
            }

            // Lines other than the first and last, and lines that are not synced, use the line's
            // own range test within the active segment.
            isDesignationTextValid ??= current?.IsInRange(position, active.Segment) == true;

            // Check if updated position has been changed again
            if (_scrollingTextRefreshLastPosition != position)
                return;

            Guard.IsNotNull(isDesignationTextValid, nameof(isDesignationTextValid));

            // Constrain scrolling text within designation boundaries
            if (isDesignationTextValid == false)
            {
                // Rebuilds without a forced reload, so if the first line is unchanged the current
                // view models are kept.
                RebuildScrollingTextFromTimeline(forceReloadLines: false).HandleFaulted(LogAspect.Tasks_BackgroundOperation);
            }
        }

        /// <summary>
        /// Subscribes to highlighter changes only while the view is shown, then reloads everything
        /// in the background.
        /// </summary>
        protected override void OnViewAppeared()
        {
            TranscriptToolkit.HighlightersChanged += Highlighters_ItemsChanged;

            base.OnViewAppeared();

            ReloadAll().HandleFaulted(LogAspect.Tasks_BackgroundOperation);
        }

        protected override void OnViewDisappeared()
        {
            // Auto stop video when navigating away from here since the canvas is not unloaded
            Content.PauseAll().HandleFaulted(LogAspect.Tasks_BackgroundOperation);
            TranscriptToolkit.HighlightersChanged -= Highlighters_ItemsChanged;

            // Save tune position, if playback is stopped
            Task.Run(CheckAndSaveTunePosition).HandleFaulted(LogAspect.Tasks_BackgroundOperation);

            base.OnViewDisappeared();
        }

        #endregion

        #region Methods - Private

        /// <summary>
        /// Clears the content first, which also makes the empty set the last request, so
        /// reselecting the previous record is not dropped as a duplicate. Then, if the view is
        /// still shown, it re-reads the deposition by primary key, falls back to empty when it is
        /// gone, rebuilds the highlighter options and selects whatever the media bar has selected.
        /// </summary>
        private async Task ReloadAll()
        {
            await ClearContent();

            if (!IsShown)
                return;

            if (!ViewModelContext.Case.TryHold(out var caseContext))
                return;

            using (caseContext)
            {
                // Clearing the selection makes RebuildHighlighterOptions pick the designation's
                // saved highlighter instead of carrying over the previous choice.
                SelectedHighlighter = null;
                var deposition = ActiveRecordSet.Deposition;
                if (deposition != null)
                {
                    var filter = new PrimaryKeyFilter(deposition.AutoId);
                    deposition = (await caseContext.Repository.Read(r => r.Select<Deposition>(new RecordRange(filter, 1)))).FirstOrDefault();
                }

                if (deposition == null)
                {
                    await TrySetActive(DesignationRecordSet.Empty);
                }

                RebuildHighlighterOptions();
                await RefreshSelection();
            }
        }

        /// <summary>
        /// Replaces the highlighter options with one option per toolkit highlighter. It keeps the
        /// current selection's id, or else the designation's saved id, or else picks the first
        /// option. Example: highlighters 1, 2 and 3, none selected, designation saved 2: option 2
        /// is selected. Each option's select callback routes back through SelectedHighlighter.
        /// </summary>
        private void RebuildHighlighterOptions()
        {
            var highlighters = TranscriptToolkit.Highlighters;
            if (highlighters.Count == 0)
                return;

            var selectedId = SelectedHighlighter?.Value?.Id ?? ActiveRecordSet.Designation?.Limit?.HighlighterId ?? -1;
            var options = highlighters.SelectToReadOnly(h => RecordOption.Create(h,
                r => { SelectedHighlighter = Highlighters.FirstOrDefault(s => s.Value == r); },
                r => SelectedHighlighter?.Value == r));
            var selected = options.FirstOrDefault(h => h.Value?.Id == selectedId) ?? options.FirstOrDefault();
            // Clearing first means the next assignment sees a null previous value and skips the
            // same-id early return, so the new option objects raise IsSelected.
            SelectedHighlighter = null;

            using (BeginNotifySuspensionScope(true))
            {
                Highlighters.SetItems(options);
                SelectedHighlighter = selected;
            }
        }

        /// <summary>
        /// Falls back to the media bar's first selected item when no record is given. A notebook is
        /// replaced by its attachment before the record is resolved into a record set.
        /// </summary>
        private Task RefreshSelection(ICaseRecord? selected = null)
        {
            if (selected == null)
            {
                selected = ViewModelContext.NavigationService.MediaBar.ActiveContent?.SelectedItems.FirstOrDefault();
            }

            if (selected is Notebook notebook)
            {
                selected = notebook.Attachment;
            }

            return TrySetActive(selected);
        }

        /// <summary>
        /// Uses the timeline position with the active segment's start time as offset. The offset is
        /// zero when there is no segment limit.
        /// </summary>
        private Task RebuildScrollingTextFromTimeline(bool forceReloadLines = false)
        {
            var position = TimelineModel.Position;
            var segmentOffset = ActiveRecordSet.Segment?.Limit?.StartTime ?? TimeSpan.Zero;
            return RebuildScrollingText(position, segmentOffset, forceReloadLines);
        }

        /// <summary>
        /// Shows at most three designation lines, starting at the line that covers offset +
        /// position. If none covers it, the window starts at the last line when the position is
        /// past the end, otherwise at the first line. Example: with 10 lines and the position in
        /// index 8, endIndex 10 is capped to 9, so two lines are shown. Unless forced, an unchanged
        /// first line keeps the current view models. The finally block always publishes the result,
        /// so an early return or an error publishes an empty list.
        /// </summary>
        private async Task RebuildScrollingText(TimeSpan segmentPosition, TimeSpan segmentOffset, bool forceReloadLines = false)
        {
            var active = ActiveRecordSet;
            var scrollingTextLines = ReadOnlyArray<ITranscriptLineViewModel>.Empty;
            try
            {
                if (active.IsEmpty)
                    return;

                if (!ViewModelContext.Case.TryHold(out var caseContext))
                    return;

                using (caseContext)
                {
                    // Deposition children must already be loaded. TrySetActiveInternal loads them
                    // before it rebuilds the text.
                    if (active.Designation == null || active.Deposition?.HasLoadedChildren != true)
                        return;

                    var lines = active.Designation.GetDesignationLines();
                    var segments = await active.Deposition.GetChildren(caseContext.Repository);
                    var startIndex = lines.FindLineIndex(segmentOffset + segmentPosition, segments);
                    if (startIndex < 0)
                    {
                        if (lines.Count == 0)
                            return;

                        var lastLineStop = lines.Last().VideoStopTime;
                        if (segmentPosition > lastLineStop + segmentOffset)
                        {
                            startIndex = lines.Count - 1;
                        }
                        else
                        {
                            startIndex = 0;
                        }
                    }

                    var current = DesignationLines.ReadOnly;
                    if (!forceReloadLines)
                    {
                        var pageLine = lines[startIndex].PageLine;
                        if (pageLine == current.FirstOrDefault()?.Item.PageLine)
                        {
                            scrollingTextLines = current;
                            return;
                        }
                    }

                    var endIndex = startIndex + 2;
                    if (endIndex > lines.Count - 1)
                        endIndex = lines.Count - 1;

                    // Each line is cloned before wrapping, so edits made in the window do not
                    // touch the designation's own line objects. The index passed is the line's
                    // position in the designation.
                    scrollingTextLines =
                        lines.Skip(startIndex)
                             .Take(endIndex - startIndex + 1)
                             .Select((l, i) => TranscriptToolkit.CreateLineModel(l.Clone(true), active.Deposition, startIndex + i))
                             .ToReadOnly();
                }
            }
            catch (Exception ex)
            {
                Log.Handle(ex, LogAspect.Designations_Tuning, false);
            }
            finally
            {
                // The list is set on the main thread whatever happened above.
                await OblaRoContext.MainThreadDispatcher.InvokeAsyncChecked(() => DesignationLines.SetItems(scrollingTextLines));
            }
        }

        /// <summary>
        /// Writes the chosen highlighter id to the active designation. A missing option maps to id
        /// 0, and ids of zero or below are ignored. An id equal to the saved one needs no write.
        /// </summary>
        private async Task OnSelectedHighlighterChanged()
        {
            var highlighter = SelectedHighlighter?.Value?.Id ?? 0;
            var active = ActiveRecordSet;
            if (active.IsEmpty || highlighter <= 0)
                return;

            if (highlighter == active.Designation.Limit.HighlighterId)
                return;

            if (!ViewModelContext.Case.TryHold(out var caseContext))
                return;

            using (caseContext)
            {
                using (var repo = await caseContext.Repository.OpenReadWrite())
                {
                    await TranscriptToolkit.SetHighlighter(active.Designation.AsReadOnlyArrayOf(), highlighter, repo);
                    await repo.CommitChanges();
                }
            }
        }

        /// <summary>
        /// Persists the scrolling-text flag in the designation's attributes when it differs from
        /// the saved value. The attribute is changed in memory before the case is held, and the
        /// record is then saved in a repository write.
        /// </summary>
        protected async Task OnScrollingTextChanged()
        {
            var active = ActiveRecordSet;
            var isEnabled = IsScrollingTextEnabled;
            var isEnabledSaved = active.Designation?.Attributes?.ScrollText == true;
            if (active.IsEmpty || isEnabled == isEnabledSaved)
                return;

            active.Designation.GetAttributes().ScrollText = isEnabled;

            if (!ViewModelContext.Case.TryHold(out var caseContext))
                return;

            using (caseContext)
            {
                await caseContext.Repository.Write(w => w.Save(active.Designation));
            }
        }

        /// <summary>
        /// Decides whether leaving the current tuning position needs a save. It returns true to let
        /// the caller go on and false only when a save was attempted and rejected. Nothing happens
        /// when tuning is not possible or the timeline is within Tolerance.Offset(20f) of the saved
        /// time. Otherwise it asks the user, unless told not to ask again, and then calls
        /// SaveTunePosition.
        /// </summary>
        private async Task<bool> CheckAndSaveTunePosition()
        {
            var mode = TuningModel.Mode;
            var position = GetSavedTunePosition(mode);
            var tunedPosition = TimelineModel.Position;
            // Tuning needs a non-empty timeline and a tunable clip. In link-start mode, link
            // tuning must also be allowed.
            var canTune = TimelineModel.Timeline.IsEmpty == false && TuningModel.CanTuneClip;
            if (TuningModel.IsTuningLinkStart && TuningModel.CanTuneLink == false)
            {
                canTune = false;
            }

            var isNewPosition = position == null || !position.Value.IsEquivalent(tunedPosition, Tolerance.Offset(20f));

            // Don't allow editing a link on a Clip start/stop, since it would retime to that clip
            if (isNewPosition && TuningModel.IsTuningLinkStart)
            {
                var isStartUntuned = TuningModel.IsLinkStartUntuned;
                var clipRange = ActiveRecordSet.Designation?.TimeRange ?? TimeRange.Empty;
                var linkPadding = AppSettings.Designations.LinkPadding;
                // Applies only to an untuned link whose saved time lies outside the clip. If the
                // timeline sits exactly at either padded clip edge, the move is not treated as a
                // new position, so no save is offered.
                if (isStartUntuned && !clipRange.IsEmpty && position != null && !clipRange.Contains(position.Value))
                {
                    if (tunedPosition == clipRange.Begin + linkPadding || tunedPosition == clipRange.End - linkPadding)
                    {
                        isNewPosition = false;
                    }
                }
            }

            // True here means nothing blocks the pending action; it does not mean a save happened.
            if (!canTune || !isNewPosition)
                return true;

            // Ask user if we should save and update the position
            if (!SuppressChangeConfirmation && position != null)
            {
                var dialog = TranscriptToolkit.CreateConfirmUpdateDialog(mode, position.Value, tunedPosition);
                if (await dialog.ShowDialog() != DialogResult.Yes)
                    return true;

                // The dialog's don't-ask-again choice carries over to later checks.
                SuppressChangeConfirmation = dialog.SupressConfirmation;
            }
            else if (SuppressChangeConfirmation)
            {
                // In link mode the log names the active link instead of the designation.
                IMediaRecord targetRecord = ActiveRecordSet.Designation;
                if (mode == TuningMode.Link)
                {
                    targetRecord = ActiveRecordSet.Link;
                }

                Log.Info($"Auto-saving tune position for {targetRecord.GetLabel(null, true)} at {tunedPosition}", LogAspect.Designations_Tuning);
            }

            // Also reached when there is no saved position and confirmation is not suppressed,
            // which saves without asking. A null result, meaning nothing to save, counts as
            // success.
            var result = await SaveTunePosition();
            return result != false;
        }

        /// <summary>
        /// The kind of the first record chooses the test: a Designation or Limit must match the
        /// active one by equivalence, and Link records match when any of them has the active
        /// designation as parent key. An empty list, or any other kind, gives false.
        /// </summary>
        protected bool IsAnySelected(IReadOnlyArray<IRecord> records)
        {
            if (records.Count == 0)
                return false;

            var des = ActiveRecordSet.Designation;
            switch (records[0])
            {
                case Designation when des != null:
                    return records.ContainsEquivalent(des);
                case Limit when des?.Limit is Limit lim:
                    return records.ContainsEquivalent(lim);
                case Link:
                    return des != null && records.Any(r => (r as Link)?.ParentPrimaryKey == des.AutoId);
                default:
                    return false;
            }
        }

        /// <summary>
        /// Pauses playback and returns the timeline to the saved time for the current mode. It does
        /// nothing when that mode has no saved time.
        /// </summary>
        private async Task OnTunePositionReset()
        {
            var position = GetSavedTunePosition(TuningModel.Mode);
            if (position != null)
            {
                await TimelineModel.Timeline.Pause();
                TimelineModel.Position = position.Value;
            }
        }

        /// <summary>
        /// Maps a mode to its saved time. It gives null when the mode cannot currently be tuned, or
        /// when the tuning model holds no time for it.
        /// </summary>
        private TimeSpan? GetSavedTunePosition(TuningMode mode)
        {
            return mode switch
            {
                TuningMode.Start when TuningModel.CanTuneClip => TuningModel.ClipStartTime,
                TuningMode.Stop when TuningModel.CanTuneClip => TuningModel.ClipStopTime,
                TuningMode.Link when TuningModel.CanTuneLink => TuningModel.LinkStartTime,
                _ => null,
            };
        }

        /// <summary>
        /// In link-start tuning with both clip times known, playback and seeking are limited to the
        /// clip minus padding on each side. In every other case the cue range is reset to the whole
        /// timeline. Example: clip 10–30 s with 1 s padding gives 11–29 s. For clip 10–11.5 s the
        /// end would fall below the begin, so both become 11 s.
        /// </summary>
        private void UpdateCueRange(bool forceResetCueRange = false)
        {
            var clipStart = TuningModel.ClipStartTime;
            var clipStop = TuningModel.ClipStopTime;

            var timeline = Content.Timeline;
            if (timeline == null)
                return;

            // Auto limit playback to a range
            if (forceResetCueRange || !TuningModel.IsTuningLinkStart || clipStart == null || clipStop == null)
            {
                timeline.IsPositionRestrictedToCueRange = false;
                timeline.ResetCueRange();
                TimelineModel.ActiveRange = timeline.TotalRange;
            }
            else
            {
                var padding = OblaRoContext.AppSettings.Designations.LinkPadding;
                var begin = clipStart.Value + padding;
                var end = clipStop.Value - padding;
                if (end < begin)
                    end = begin;

                var cueRange = new TimeRange(begin, end);
                timeline.IsPositionRestrictedToCueRange = true;
                timeline.CueRange = cueRange;
                TimelineModel.ActiveRange = cueRange;
            }
        }

        protected override Task OnCaseClosed(CaseClosedMessage msg)
        {
            // Closing the case empties the editor through the normal load path.
            return ClearContent();
        }

        /// <summary>
        /// Resolves a record into a record set. A link reuses the active scene when it belongs to
        /// the active designation, otherwise it looks up the scene that has the link's parent as
        /// attachment. A script picks its first scene carrying a Designation. A scene is accepted
        /// only when its attachment is a Designation. Any other record, including null, returns
        /// false.
        /// </summary>
        private async Task<bool> TrySetActive(IRecord? record)
        {
            if (!ViewModelContext.Case.TryHold(out var caseContext))
                return false;

            using (caseContext)
            {
                switch (record)
                {
                    case Link link:
                    {
                        var currentValue = ActiveRecordSet;
                        var currentParent = link.Parent;
                        var linkScene = currentValue.Scene;
                        // When the link belongs to a different designation than the active one,
                        // the active scene cannot be reused and a matching scene must be found.
                        if (currentValue.Designation != currentParent)
                        {
                            linkScene = null;
                            if (currentParent != null)
                            {
                                linkScene = (await caseContext.Repository.Read(r =>
                                        r.FindRecordsHavingAttachment(
                                            currentParent.DatabaseId.AsReadOnlyArrayOf(), false)))
                                    .OfType<ISceneRecord>()
                                    .FirstOrDefault();
                            }
                        }

                        if (linkScene == null)
                            break;

                        var set = new DesignationRecordSet(linkScene, link);
                        return await TrySetActive(set, force: false);
                    }
                    case IScriptRecord script:
                    {
                        // Find designation scene if the recording itself is selected
                        await script.LoadChildren(caseContext.Repository);

                        var designationScene = script.Children.ReadOnly.FirstOrDefault(c =>
                            (c as ISceneRecord)?.Attachment is Designation) as ISceneRecord;

                        if (designationScene == null)
                            break;

                        var set = new DesignationRecordSet(designationScene);
                        return await TrySetActive(set, force: false);
                    }
                    case ISceneRecord scene:
                    {
                        if (scene.Attachment is Designation)
                        {
                            var set = new DesignationRecordSet(scene);
                            return await TrySetActive(set, force: false);
                        }

                        break;
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Drops a non-forced request equivalent to the last one. The request is recorded before
        /// loading, so a second identical request made while the first is still running is also
        /// dropped. A cancelled run reports false instead of throwing.
        /// </summary>
        private async Task<bool> TrySetActive(DesignationRecordSet record, bool force = false)
        {
            using (TimedLocker.Lock(SyncLock))
            {
                if (!force && _lastTrySetActive.IsEquivalent(record))
                    return false;

                _lastTrySetActive = record;
            }

            using var token = SetActiveRecordSetOp.CreateToken(true);
            try
            {
                return await token.Run(record, TrySetActiveInternal);
            }
            catch (OperationCanceledException)
            {
                return false;
            }
        }

        /// <summary>
        /// Loads a record set in order: pause, write any open page/line edit, confirm the unsaved
        /// tune position, validate the designation, reset and rebind state, then resolve media,
        /// load children, rebuild links, choose how to show the video, seek, rebuild text, set the
        /// cue range and preload the next segment. Cancellation is checked between stages. It
        /// returns false only when the save confirmation says stop or the run is cancelled.
        /// </summary>
        private async Task<bool> TrySetActiveInternal(DesignationRecordSet record,
            IExecutionStatus status)
        {
            var isConfirmingSave = false;
            TaskCompletionSource<bool>? confirmSaveTcs = null;
            var cancellationToken = status.CancellationToken;

            // The short delay after pausing gives the timeline time to settle before it is
            // replaced.
            if (TimelineModel.Timeline.IsPlaying)
            {
                await TimelineModel.Timeline.Pause();
                await Task.Delay(100);
            }

            // Always save open text file record edit position if it's changed
            await EndEditingPageLine();

            status.ThrowIfCancellationRequested();

            // Prompt user to save their changes if the tune position is unsaved.
            // Do not allow the transcript to change while showing this dialog.
            using (TimedLocker.Lock(SyncLock))
            {
                // Only the first load to arrive creates the completion source and shows the
                // dialog. A concurrent load picks up the same source and waits on it below. A
                // dialog is needed only when a designation is active, clip tuning is on, the
                // target differs in designation, scene or link, and no other load is running.
                if (_confirmSaveTcs == null)
                {
                    isConfirmingSave = ActiveRecordSet.Designation != null && TuningModel.CanTuneClip &&
                        (record.Designation?.IsEquivalent(ActiveRecordSet.Designation) == false ||
                         record.Scene?.IsEquivalent(ActiveRecordSet.Scene) == false ||
                         record.Link?.IsEquivalent(ActiveRecordSet.Link) == false) &&
                        _contentUpdateCount == 0;

                    if (isConfirmingSave)
                    {
                        _confirmSaveTcs = new TaskCompletionSource<bool>();
                    }
                }

                confirmSaveTcs = _confirmSaveTcs;
            }

            if (isConfirmingSave)
            {
                var shouldContinue = false;
                try
                {
                    shouldContinue = await CheckAndSaveTunePosition();
                }
                finally
                {
                    using (TimedLocker.Lock(SyncLock))
                    {
                        // Releases every waiter, including TuningModel_ModeChanging, with the dialog
                        // outcome. False means the user cancelled or the save failed, so the pending
                        // load or mode change stops.
                        _confirmSaveTcs!.TrySetResult(shouldContinue);
                        _confirmSaveTcs = null;
                    }
                }
            }

            // Loads that did not show the dialog still wait for its outcome, and a false result
            // abandons them.
            if (confirmSaveTcs != null && !await confirmSaveTcs.Task)
                return false;

            // Load context for DB/file operations
            ICaseContext? caseContext = null;
            // The case context may stay null. It is disposed in the finally block once this load
            // ends.
            OblaRoContext.Case.TryHold(out caseContext);
            try
            {
                if (record.Designation != null)
                {
                    // A designation that is no longer in the database, or that is marked
                    // read-only, turns the request into the empty set, so the editor clears
                    // instead of opening it.
                    var isDesignationInDb = caseContext != null &&
                                            await caseContext.Repository.Read(r =>
                                                r.Exists(record.Designation));
                    var isValidDesignation = isDesignationInDb && record.Designation.Attributes?.IsReadOnly != true;
                    if (!isValidDesignation)
                    {
                        record = DesignationRecordSet.Empty;
                    }
                }

                // Update indicator
                ++_contentUpdateCount;
                OnPropertyChanged(nameof(IsBusy));

                using (TimedLocker.Lock(SyncLock))
                {
                    status.ThrowIfCancellationRequested();
                    // The timeline is emptied until the new media is ready. The starting tuning
                    // mode is link start when a link was requested, otherwise clip start.
                    TimelineModel.Timeline = Timeline.Empty;
                    SelectedDesignationVideoIsMissing = false;
                    SelectedDesignationHasVideo = true;
                    if (record.Link != null)
                    {
                        TuningModel.IsTuningLinkStart = true;
                    }
                    else
                    {
                        TuningModel.IsTuningClipStart = true;
                    }

                    ActiveSegmentFilename = null;
                    VideoZoom = 1f;
                    VideoCenterX = 0.5f;
                    VideoCenterY = 0.5f;

                    // Unbind events on old record
                    var previous = ActiveRecordSet;
                    // ActiveRecordSet is assigned before the old set is unbound and before
                    // OnActiveDesignationChanged runs, because that method reads ActiveRecordSet.
                    ActiveRecordSet = record;
                    UnbindRecordSet(previous);
                    OnActiveDesignationChanged();

                    // Auto update whenever the record changes
                    BindRecordSet(record);

                    // Clear UI
                    if (record.IsEmpty)
                    {
                        status.ThrowIfCancellationRequested();
                        using (BeginNotifySuspensionScope(false))
                        using (Links.BeginNotifySuspensionScope(false))
                        {
                            SelectedDesignationHasVideo = false;
                            StartPageText = null;
                            StartLineText = null;
                            StopPageText = null;
                            StopLineText = null;
                            SelectedHighlighter = null;
                            SelectedLink = null;
                            TuningModel.IsTuningClipStart = true;
                            TuningModel.CanTuneClip = false;
                            TuningModel.CanTuneLink = false;

                            // Clear lists
                            Links.Clear();
                            DesignationLines.Clear();

                            // Clear graphics
                            Task.Run(async () =>
                            {
                                try
                                {
                                    ++_contentUpdateCount;
                                    OnPropertyChanged(nameof(IsBusy));
                                    cancellationToken.ThrowIfCancellationRequested();

                                    try
                                    {
                                        await Content.ShowBlankCanvas();
                                    }
                                    catch (InvalidOperationException)
                                    {
                                    }
                                }
                                finally
                                {
                                    --_contentUpdateCount;
                                    OnPropertyChanged(nameof(IsBusy));
                                }
                            }, cancellationToken).HandleFaulted(LogAspect.Tasks_BackgroundOperation);
                            return true;
                        }
                    }
                }

                // Load video
                Task? mediaTask = null;
                var segment = record.Segment;
                var path = (string?)null;
                // foundMedia means a media file was located for the segment. A visible designation
                // exists only when the segment's transcript is synced and the resolved path is an
                // existing file.
                var foundMedia = segment?.TryFindExistingMediaPath(out path) ?? false;
                var isDesignationVisible = MediaRecord.IsTranscriptSynced(segment);
                var visibleDesignationExists = isDesignationVisible && OblaRoContext.FileManager.IsFile(path);

                using (TimedLocker.Lock(SyncLock))
                {
                    status.ThrowIfCancellationRequested();

                    // The file name shown comes from the located file. When no file was found it
                    // falls back to the segment's stored filename, but only for a synced segment.
                    if (foundMedia)
                    {
                        ActiveSegmentFilename = Path.GetFileName(path);
                    }
                    else if (segment != null && MediaRecord.IsTranscriptSynced(segment))
                    {
                        ActiveSegmentFilename = record.Segment?.Filename;
                    }
                }

                // Deposition children are needed by the scrolling text, which bails out unless
                // they are loaded. Designation children make up the link list.
                using (var repo = await caseContext.Repository.OpenRead())
                {
                    await record.Deposition.LoadChildren(repo);
                    await record.Designation.LoadChildren(repo);
                }

                // Options are built here only when none exist yet. Later changes arrive through
                // the HighlightersChanged event.
                if (Highlighters.Count == 0)
                {
                    RebuildHighlighterOptions();
                }

                status.ThrowIfCancellationRequested();

                // Update collections, properties
                using (BeginNotifySuspensionScope(false))
                using (Links.BeginNotifySuspensionScope(false))
                {
                    var current = Links.ReadOnly.ToItems();
                    var updated = record.Designation.Children.ReadOnly;
                    // Link view models are rebuilt only when the sequence of link records differs,
                    // so an unchanged designation keeps its existing view models.
                    var refreshLinks = !current.IsSequenceEquivalent(updated);
                    var updatedLinks = Links.ReadOnly;
                    if (refreshLinks)
                    {
                        updatedLinks = updated.SelectToReadOnly(l => new LinkViewModel(ViewModelContext) { Item = l });
                        Links.Clear();
                        // Links is emptied first, so the null selection below is accepted by
                        // SelectedLink.
                        SelectedLink = null;
                    }

                    using (TimedLocker.Lock(SyncLock))
                    {
                        status.ThrowIfCancellationRequested();
                        UpdateCueRange(true);

                        var recreateMediaElements = false;
                        // The way the video is shown is chosen in order. With no usable video
                        // file, a blank canvas. Otherwise the media drawing is rebuilt when the
                        // path differs, the current layout is cropped, or the missing-path test is
                        // true. If it is kept, the current drawing just seeks. Failing that, a
                        // preloaded drawing for the path is placed on a new canvas. As a last
                        // resort, ShowMedia builds the designation's media from scratch.
                        if (!visibleDesignationExists)
                        {
                            mediaTask = Content.ShowBlankCanvas();
                        }
                        else
                        {
                            var current2 = Content.DescendantMediaDrawings.OfType<AudiovisualDrawing>().FirstOrDefault()
                                           ?? Preloaded.FirstOrDefault(i => i.Media?.Info?.Path == path);
                            var media = current2?.Media;
                            // A FitLayout whose FitRange is not full bounds is a zoomed crop, and
                            // it forces the drawing to be rebuilt.
                            var isDifferentLayout = current2?.Layout is FitLayout { FitRange.IsFullBounds: false };

                            var isMissingVideo = record.Designation.TryFindExistingMediaPath(out var missingPath);

                            if (path != media?.Info?.Path || isDifferentLayout || isMissingVideo)
                            {
                                recreateMediaElements = true;
                            }
                        }

                        if (!recreateMediaElements && mediaTask == null)
                        {
                            var mediaTask2 = Content.DescendantMediaDrawings.OfType<AudiovisualDrawing>().FirstOrDefault()?.Media;
                            if (path == mediaTask2?.Info?.Path)
                            {
                                // Reusing the current drawing only needs a seek to the new record
                                // set's start.
                                mediaTask = mediaTask2.Seek(record.StartTime);
                            }
                        }

                        // Reuse preloaded image, if available
                        if (!recreateMediaElements && mediaTask == null && Preloaded.Count > 0)
                        {
                            var fromPreloaded = Preloaded.ReadOnly.FirstOrDefault(i => i.Media?.Info?.Path == path);
                            if (fromPreloaded != null)
                            {
                                // The preloaded drawing is wrapped in a fresh canvas, container
                                // and pane before it is shown.
                                var canvas = new Canvas(CanvasContext);
                                var container = new MediaContainer(CanvasContext);
                                container.Panes.SetItems(new MediaPane { Children = { fromPreloaded } });

                                canvas.Children.SetItems(container);
                                mediaTask = Content.ShowCanvas(canvas);
                            }
                        }

                        // Recreate images, if necessary
                        if (mediaTask == null)
                        {
                            mediaTask = Content.ShowMedia(record.Designation);
                            UpdateCueRange(true);
                        }

                        Guard.IsNotNull(mediaTask, nameof(mediaTask));

                        // The first link is selected by default. The requested link is selected
                        // instead when one was given.
                        var selectedLink = updatedLinks.FirstOrDefault();
                        if (record.Link != null)
                        {
                            selectedLink = updatedLinks.FirstOrDefault(l => l.Item.IsEquivalent(record.Link));
                        }

                        Links.SetItems(updatedLinks);
                        SelectedDesignationVideoIsMissing = (isDesignationVisible && !visibleDesignationExists);
                        SelectedDesignationHasVideo = isDesignationVisible;
                        SelectedLink = selectedLink;

                        TuningModel.Clip = record.Designation;
                        TuningModel.Link = selectedLink?.Item;
                        // Clip tuning needs a video file on disk, and link tuning also needs the
                        // tuning model to hold a link.
                        TuningModel.CanTuneClip = visibleDesignationExists;
                        TuningModel.CanTuneLink = visibleDesignationExists && TuningModel.HasLink;
                    }

                    status.ThrowIfCancellationRequested();

                    // Load the first image and display
                    await mediaTask;

                    // Invalidate all commands to update when data has changed
                    await ViewModelContext.CommandManager.InvalidateAll();

                    // Reset the tune position warning
                    IsTunePositionUnsaved = false;

                    status.ThrowIfCancellationRequested();
                    var drawing = Content.DescendantMediaDrawings.OfType<AudiovisualDrawing>().FirstOrDefault();
                    if (drawing != null)
                    {
                        await drawing.LoadSources(CanvasContext, status.CancellationToken);

                        // A stored crop is read back into the zoom and center properties. Example:
                        // full width 1920 and crop width 960 give zoom 2. Only the width ratio is
                        // used for the zoom.
                        if (drawing.Layout is FitLayout { FitRange.IsFullBounds: false } fl)
                        {
                            var center = fl.FitRange.NormalizedBounds.Center;
                            var zoom = fl.FitRange.FullSize / fl.FitRange.Bounds.Size;
                            using (BeginNotifySuspensionScope(false))
                            {
                                VideoZoom = zoom.Width;
                                VideoCenterX = center.X;
                                VideoCenterY = center.Y;
                            }
                        }
                    }

                    // The timeline seeks to the record set's start before it is handed to
                    // TimelineModel, so the scrolling text is built for that start time.
                    await Content.Timeline.Seek(record.StartTime);

                    TimelineModel.Timeline = Content.Timeline;
                    await RebuildScrollingTextFromTimeline(false);
                    ResetTimelineRanges(null, false);

                    var linkVisible = record.Link != null;
                    if (linkVisible)
                    {
                        status.ThrowIfCancellationRequested();
                        SetLinkTuningActive();
                    }

                    // The cue range is left restricted only when a link was requested, since
                    // SetLinkTuningActive puts the editor into link-start tuning.
                    UpdateCueRange(forceResetCueRange: !linkVisible);

                    // Preloading runs in the background and does not delay the return.
                    Task.Run(PreloadSegmentsForPlayback).HandleFaulted(LogAspect.Tasks_BackgroundOperation);

                    // Preloads drawings for the segment of the next sibling scene, if that scene
                    // carries a Designation, so moving to it can reuse them. It skips a missing
                    // file and the file already being shown.
                    async Task PreloadSegmentsForPlayback()
                    {
                        var scene = record.Scene;
                        if (scene == null)
                            return;

                        if (!ViewModelContext.Case.TryHold(out var preloadContext))
                            return;

                        using (preloadContext)
                        {
                            var next = await preloadContext.Repository.Read(r => scene.GetNextSibling(r));
                            var nextSegment = ((next as ISceneRecord)?.Attachment as Designation)?.Parent;
                            if (nextSegment == null)
                                return;

                            var currentPath = segment.GetAbsoluteFilePath();
                            var nextPath = nextSegment.GetAbsoluteFilePath();
                            if (!OblaRoContext.FileManager.IsFile(nextPath) || nextPath == currentPath)
                                return;

                            await Task.Delay(100);
                            var drawings = await ((IDrawingProvider)MediaProvider).GetMediaDrawings(
                                nextSegment.AsReadOnlyArrayOf(), false, ViewModelContext, status.CancellationToken);
                            // Preloaded takes the new drawings, and the temporary list is then
                            // cleared.
                            Preloaded.SetItems(((IReadOnlyArray)drawings.ReadOnly).ToReadOnly<AudiovisualDrawing>());
                            drawings.Clear();
                        }
                    }
                }
            }
            finally
            {
                // Update indicator
                using (TimedLocker.Lock(SyncLock))
                {
                    // The in-flight count is decremented under SyncLock, and the case context held
                    // for this load is released.
                    --_contentUpdateCount;
                }

                OnPropertyChanged(nameof(IsBusy));
                caseContext?.Dispose();
            }

            return true;
        }

        /// <summary>
        /// Subscribes to the deposition, segment, designation and optional link events that keep
        /// the editor current. UnbindRecordSet removes exactly the same handlers, so any handler
        /// added here must also be removed there. An empty set binds nothing.
        /// </summary>
        private void BindRecordSet(DesignationRecordSet record)
        {
            if (record.IsEmpty)
                return;

            // Add event handling
            record.Deposition.Changed += Deposition_Changed;
            record.Deposition.Deleted += Deposition_Deleted;

            record.Segment.ChangedAsync += Segment_ChangedAsync;

            // Designation collection itself
            record.Designation.ChangedAsync += Designation_Changed;
            record.Designation.Deleted += Designation_Deleted;

            // Designation members that we display
            record.Designation.AssociatedChangedAsync += Designation_AssociatedChanged;
            record.Designation.ChildCollectionChanged += Designation_ChildCollectionChanged;
            record.Designation.ChildAssociatedDeleted += Designation_ChildAssociatedDeleted;

            if (record.Link != null)
            {
                record.Link.Deleted += Link_Deleted;
            }
        }

        /// <summary>
        /// Exact mirror of BindRecordSet. It is called for the previous set right after
        /// ActiveRecordSet is replaced.
        /// </summary>
        private void UnbindRecordSet(DesignationRecordSet active)
        {
            if (active.IsEmpty)
                return;

            // Remove event handling
            active.Deposition.Changed -= Deposition_Changed;
            active.Deposition.Deleted -= Deposition_Deleted;

            active.Segment.ChangedAsync -= Segment_ChangedAsync;

            // Designation collection itself
            active.Designation.ChangedAsync -= Designation_Changed;
            active.Designation.Deleted -= Designation_Deleted;

            // Designation members that we display
            active.Designation.AssociatedChangedAsync -= Designation_AssociatedChanged;
            active.Designation.ChildCollectionChanged -= Designation_ChildCollectionChanged;
            active.Designation.ChildAssociatedDeleted -= Designation_ChildAssociatedDeleted;

            if (active.Link != null)
            {
                active.Link.Deleted -= Link_Deleted;
            }
        }

        /// <summary>
        /// Copies the active designation's video visibility, scroll flag, page/line range and
        /// highlighter into the bound properties. Those property setters see values equal to the
        /// saved ones and write nothing back. It then rebuilds the scrolling text at the
        /// designation's start, using the segment's start as offset, with a forced reload.
        /// </summary>
        private void OnActiveDesignationChanged()
        {
            var active = ActiveRecordSet;
            if (active.IsEmpty)
                return;

            var designation = active.Designation;
            var limit = designation.Limit;
            IsDesignationVideoVisible = designation.Attributes?.HideVideo != true;
            IsScrollingTextEnabled = designation.Attributes?.ScrollText ?? false;
            StartPageText = limit.FirstPageLine.Page.ToString();
            StartLineText = limit.FirstPageLine.Line.ToString();
            StopPageText = limit.LastPageLine.Page.ToString();
            StopLineText = limit.LastPageLine.Line.ToString();
            SelectedHighlighter = Highlighters.ReadOnly.FirstOrDefault(h => h.Value?.Id == designation.Limit?.HighlighterId);
            var segmentOffset = designation.Parent?.Limit?.StartTime ?? TimeSpan.Zero;
            RebuildScrollingText(designation.TimeRange.Begin, segmentOffset, forceReloadLines: true).HandleFaulted(LogAspect.Tasks_BackgroundOperation);
        }

        /// <summary>
        /// Reloads the designation's links from the repository and rebuilds their view models. It
        /// selects a newly added link of this designation if there is one, else the previously
        /// selected id. It then asks TrySetActive to load the added link; with nothing added, null
        /// is passed and the call returns false.
        /// </summary>
        private async Task OnActiveLinksChanged(ICollectionChanges changes)
        {
            var active = ActiveRecordSet;
            if (active.IsEmpty)
                return;

            if (!ViewModelContext.Case.TryHold(out var caseContext))
                return;

            using (caseContext)
            {
                var links = await caseContext.Repository.Read(r => active.Designation.GetChildren(r));
                var updated = links.SelectToReadOnly(l => new LinkViewModel(ViewModelContext) { Item = l });
                var added = changes.Added.OfType<Link>().FirstOrDefault(l => active.Designation.IsEquivalent(l.Parent));
                var selectedLinkId = SelectedLink?.Item.AutoId;

                SelectedLink = null;
                using (Links.BeginNotifySuspensionScope(false))
                {
                    selectedLinkId = added != null ? added.AutoId : selectedLinkId;
                    Links.SetItems(updated);
                    // Setting the selection here can itself start a load of that link when no
                    // other load is running.
                    SelectedLink = Links.FirstOrDefault(l => l.Item.AutoId == selectedLinkId);
                }

                await TrySetActive(added);
            }
        }

        private async Task OnActiveLinkDeleted()
        {
            var record = ActiveRecordSet;
            if (record.Link != null)
            {
                await TrySetActive(record.Link.Parent);
            }
        }

        /// <summary>
        /// Turns a zoom factor into a normalized crop around the current center. Example: zoom 2 at
        /// center (0.5, 0.5) gives size 0.5 and origin 0.25, so the crop spans 0.25–0.75. Near an
        /// edge the crop would leave the unit square, and TryConstrain fits it back when it can.
        /// The resulting center is written back, which runs OnVideoCenterChanged too.
        /// </summary>
        private void OnVideoZoomChanged(float zoom)
        {
            var drawing = Content.DescendantMediaDrawings.OfType<AudiovisualDrawing>().FirstOrDefault();
            if (drawing != null)
            {
                var layout = drawing.Layout as FitLayout ?? new FitLayout();
                var center = layout.FitRange.NormalizedBounds.Center;
                layout.HorizontalAlign = HorizontalAlign.Fit;
                layout.VerticalAlign = VerticalAlign.Fit;
                layout.Fit = Fit.Scaled;

                var value = layout.FitRange.NormalizedBounds;
                zoom = zoom.Constrain(1.0f, 100f);
                // Zoom is the inverse of the crop size: zoom 4 shows a quarter of the width and a
                // quarter of the height.
                var size = new Size(1.0f / zoom, 1.0f / zoom);
                var origin = center.Subtract(size.ToPoint() / 2.0f);
                value = new Extent(origin, size);
                if (value.TryConstrain(new Extent(0, 0, 1, 1), out var result))
                {
                    value = result;
                }

                layout.FitRange.NormalizedBounds = value;
                drawing.Layout = layout;

                VideoCenterX = value.Center.X;
                VideoCenterY = value.Center.Y;
            }
        }

        /// <summary>
        /// Moves the crop so that its center is at (x, y), then clamps the origin so the crop stays
        /// within the frame. Example: crop width 0.5 and x 0.9 give origin 0.65, clamped to 0.5, so
        /// the crop spans 0.5–1.0. The stored VideoCenterX stays 0.9.
        /// </summary>
        private void OnVideoCenterChanged(float x, float y)
        {
            var drawing = Content.DescendantMediaDrawings.OfType<AudiovisualDrawing>().FirstOrDefault();
            if (drawing != null)
            {
                var layout = drawing.Layout as FitLayout ?? new FitLayout();
                layout.HorizontalAlign = HorizontalAlign.Fit;
                layout.VerticalAlign = VerticalAlign.Fit;
                layout.Fit = Fit.Scaled;

                var value = layout.FitRange.NormalizedBounds;
                x -= value.Size.Width / 2.0f;
                y -= value.Size.Height / 2.0f;

                var origin = new Point(x.Constrain(0, 1f - value.Width), y.Constrain(0f, 1f - value.Height));
                value = new Extent(origin, value.Size);

                layout.FitRange.NormalizedBounds = value;
                drawing.Layout = layout;
            }
        }

        /// <summary>
        /// Refreshes the tuning model and reloads the scrolling text, since transcript lines may
        /// have changed.
        /// </summary>
        private async Task OnDepositionChanged()
        {
            TuningModel.Refresh();
            await RebuildScrollingTextFromTimeline(forceReloadLines: true);
        }

        /// <summary>
        /// A segment change leaves the record set equivalent, so a forced reload is needed to pick
        /// up new media.
        /// </summary>
        private Task Segment_ChangedAsync(object sender, EventArgs e)
        {
            return TrySetActive(ActiveRecordSet, force: true);
        }

        /// <summary>
        /// Link additions and removals on the active designation rebuild the link list.
        /// </summary>
        private void Designation_ChildCollectionChanged(object? sender, CollectionChangeEventArgs e)
        {
            OnActiveLinksChanged(e.Changes).HandleFaulted(LogAspect.Tasks_BackgroundOperation);
        }

        /// <summary>
        /// Both designation change events re-copy the designation's fields into the editor.
        /// </summary>
        private Task Designation_AssociatedChanged(object? sender, EventArgs e)
        {
            return TaskHelper.InvokeAndReturnAsTask(OnActiveDesignationChanged);

        }

        private Task Designation_Changed(object? sender, EventArgs e)
        {
            return TaskHelper.InvokeAndReturnAsTask(OnActiveDesignationChanged);
        }

        private void Deposition_Changed(object? sender, EventArgs e)
        {
            OnDepositionChanged().HandleFaulted(LogAspect.Tasks_BackgroundOperation);
        }

        /// <summary>
        /// Deleting the deposition or the designation empties the editor.
        /// </summary>
        private void Deposition_Deleted(object? sender, EventArgs e)
        {
            ClearContent().HandleFaulted(LogAspect.Tasks_BackgroundOperation);
        }

        private void Designation_Deleted(object? sender, EventArgs e)
        {
            ClearContent().HandleFaulted(LogAspect.Tasks_BackgroundOperation);
        }

        /// <summary>
        /// When the deleted keys include the active link's id, the editor falls back from that
        /// link. Otherwise the matching links are only removed from the list. With no active link,
        /// the test looks for key 0.
        /// </summary>
        private void Designation_ChildAssociatedDeleted(object? sender, RecordKeysEventArgs e)
        {
            var keys = e.Values.SelectToReadOnly(s => s.PrimaryKey);
            if (keys.Contains(ActiveRecordSet.Link?.AutoId ?? 0))
            {
                OnActiveLinkDeleted().HandleFaulted(LogAspect.Tasks_BackgroundOperation);
            }
            else
            {
                Links.RemoveAll(l => keys.Contains(l.Item.AutoId));
            }
        }

        private void Link_Deleted(object? sender, EventArgs e)
        {
            OnActiveLinkDeleted().HandleFaulted(LogAspect.Tasks_BackgroundOperation);
        }

        /// <summary>
        /// The first case record in the message is used; when there is none, RefreshSelection falls
        /// back to the media bar's own selection.
        /// </summary>
        private void HandleRecordSelectionChanged(object a, RecordSelectionChangedMessage msg)
        {
            RefreshSelection(msg.Records.OfType<ICaseRecord>().FirstOrDefault()).HandleFaulted(LogAspect.Tasks_BackgroundOperation);
        }

        private Task Highlighters_ItemsChanged(object sender, EventArgs e)
        {
            return TaskHelper.InvokeAndReturnAsTask(RebuildHighlighterOptions);
        }

        /// <summary>
        /// Before the tuning mode changes, this waits for a save dialog that is already open, or
        /// else runs its own save check. Either outcome being false stops the handler. It then
        /// resets the cue range and moves the timeline to the saved time for the mode in e.Value.
        /// </summary>
        private async Task TuningModel_ModeChanging(object? sender, ValueChangeEventArgs<TuningMode> e)
        {
            // Pause playback so we can load locate during mode-change event
            await TimelineModel.Timeline.Pause();

            // If the save dialog is showing, wait for it to complete before acting.
            // If the result is no, it always means the dialog was cancelled.
            TaskCompletionSource<bool>? preloaded = null;
            using (TimedLocker.Lock(SyncLock))
            {
                preloaded = _confirmSaveTcs;
            }

            if (preloaded != null)
            {
                if (!await preloaded.Task)
                {
                    return;
                }
            }
            else
            {
                if (!await CheckAndSaveTunePosition())
                {
                    return;
                }
            }

            // Callback event that applies when tuning mode is changing
            UpdateCueRange(forceResetCueRange: true);

            var savedPosition = GetSavedTunePosition(e.Value);
            if (savedPosition != null)
            {
                TimelineModel.Position = savedPosition.Value;
            }
        }

        /// <summary>
        /// After the mode has changed, the cue range is recomputed and is restricted only in
        /// link-start tuning.
        /// </summary>
        private Task TuningModel_ModeChanged(object? sender, ValueChangeEventArgs<TuningMode> e)
        {
            UpdateCueRange();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Runs the reset in the background and logs any fault.
        /// </summary>
        private void TuningModel_TunePositionReset(object? sender, EventArgs e)
        {
            OnTunePositionReset().HandleFaulted(LogAspect.Tasks_BackgroundOperation);
        }

        #endregion
    }
}
