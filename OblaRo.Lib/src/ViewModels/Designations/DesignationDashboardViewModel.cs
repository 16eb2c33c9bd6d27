/*
 * Drives a presenter's dashboard for the designation shown on a script canvas. It steps scenes
 * forward and back, recording each step for undo, and keeps bindable progress figures for the
 * current scene, the whole script and the transcript line at the playhead. Both timeline position
 * changes and content changes start UpdateProgress in the background. UpdateProgress either clears
 * the scene, line and timing figures or refills them from the active ScriptCanvas and its two
 * timelines. It calls GetCurrentLine, which throttles transcript lookups by playhead distance and
 * keeps the previous line while that line still covers the playhead.
 */
using OblaRo.Collections;
using OblaRo.Commands.Presentation;
using OblaRo.Drawing;
using OblaRo.Drawing.Animation;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Transcripts;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace OblaRo.ViewModels.Designations
{
    /// <summary>
    /// Registered as one shared instance behind IDesignationDashboardViewModel; the base class
    /// draws on the presentation's content, canvas and renderer.
    /// </summary>
    [ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IDesignationDashboardViewModel))]
    public class DesignationDashboardViewModel : CanvasViewModel, IDesignationDashboardViewModel
    {

        #region Fields

        private float _scenePercentComplete;
        private float _scriptPercentComplete;
        private TranscriptLine? _currentLine;
        private IMediaAnimation? _currentScene;
        private TimeSpan? _sceneTimeElapsed;
        private TimeSpan? _sceneTimeRemaining;
        private TimeSpan? _sceneDuration;
        private TimeSpan? _scriptTimeElapsed;
        private TimeSpan? _scriptTimeRemaining;
        private TimeSpan? _scriptDuration;
        private Highlighter? _currentHighlighter;
        /// <summary>
        /// Minimum change in transcript time, in seconds, before GetCurrentLine looks the line up
        /// again; smaller moves keep the last result.
        /// </summary>
        private readonly TimeSpan _currentLineRefreshInterval = TimeSpan.FromSeconds(0.25);
        /// <summary>
        /// Transcript time of the last lookup that passed the throttle. It starts at zero, so while
        /// transcript time stays within 0.25 s of zero the previous line, initially null, is
        /// returned.
        /// </summary>
        private TimeSpan _currentLineRefreshLastPosition;

        #endregion

        #region Public Properties

        /// <summary>
        /// One shared parameter instance for stopping the presentation at once, with
        /// DoNotBlankFirst set.
        /// </summary>
        public IStopPresentingCommandParameter StopPresentingNowCommandParameter { get; } = new StopPresentingCommandParameter
        {
            DoNotBlankFirst = true
        };

        #endregion

        #region Constructor

        /// <summary>
        /// Builds the canvas view model from the presentation context's content, canvas and
        /// renderer, and passes the context itself as the canvas context.
        /// </summary>
        public DesignationDashboardViewModel
            (ITranscriptToolkit                        transcriptToolkit,
             OblaRo.ViewModels.Presentation.IPresentationContext presentationContext)
            : base
            (
                content: presentationContext.PresentationContent,
                canvas: presentationContext.PresentationCanvas,
                renderer: presentationContext.PresentationRenderer,
                canvasContext: presentationContext
            )
        {
            this.TranscriptToolkit = transcriptToolkit;

            this.DisplayName = "Designation Dashboard";
            // Automatic registration while shown is switched off; the instance instead registers
            // itself with the canvas context once, just below.
            this.AutoRegisterWhileShown = false;

            // Register the newly created canvas view model
            this.CanvasContext.RegisterViewModel(this);
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Only a ScriptCanvas can step scenes; on any other canvas this returns a completed task
        /// and does nothing. The step runs on the thread pool. The change it returns is recorded
        /// with the presentation's undo service against this Content so it can be undone.
        /// </summary>
        public Task ShowPreviousScene()
        {
            switch (this.ActiveCanvas)
            {
                case ScriptCanvas scriptCanvas:
                    return Task.Run
                    (async () =>
                     {
                         var change = await scriptCanvas.ShowPreviousSceneOrRestartCurrent(false);
                         NavigationService.Presentation.UndoService.AddAction(change, this.Content, new UserAction("Show Previous Designation"));
                     });

                default:
                    return Task.CompletedTask;
            }
        }

        /// <summary>
        /// Mirrors ShowPreviousScene, but moves forward and records a "Show Next Designation" undo
        /// action.
        /// </summary>
        public Task ShowNextScene()
        {
            switch (this.ActiveCanvas)
            {
                case ScriptCanvas scriptCanvas:
                    return Task.Run
                    (async () =>
                     {
                         var change = await scriptCanvas.ShowNextScene(false);
                         NavigationService.Presentation.UndoService.AddAction(change, this.Content, new UserAction("Show Next Designation"));
                     });

                default:
                    return Task.CompletedTask;
            }
        }

        #endregion

        #region Protected Methods

        protected override void OnTimelinePositionChanged(TimeSpan position)
        {
            // Base handling runs first. The refresh is not awaited, so a fault goes to
            // HandleFaulted under the background-operation log aspect rather than to the caller.
            base.OnTimelinePositionChanged(position);

            // Refresh the progress information
            this.UpdateProgress().HandleFaulted(LogAspect.Tasks_BackgroundOperation);
        }

        protected override void OnContentChanged
            (IReadOnlyArray<CanvasDrawing> added,
             IReadOnlyArray<CanvasDrawing> removed)
        {
            // Same ordering and fault handling as the timeline position handler, triggered when
            // drawings are added or removed.
            base.OnContentChanged(added, removed);

            // Refresh the progress information
            this.UpdateProgress().HandleFaulted(LogAspect.Tasks_BackgroundOperation);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Holds the case context for the whole refresh and releases it in the finally block,
        /// however the method exits. If the hold fails, or there is no ScriptCanvas, current scene
        /// or either timeline, the scene, line and timing properties are reset, while
        /// CurrentHighlighter keeps its last value.
        /// </summary>
        private async Task UpdateProgress()
        {
            ICaseContext? caseContext = null;
            if (OblaRoContext.Case.TryHold(out var holdCaseContext))
            {
                caseContext = holdCaseContext;
            }

            try
            {
                var scriptCanvas    = this.ActiveCanvas as ScriptCanvas;
                var animation       = scriptCanvas?.CurrentScene;
                var sceneTimeline   = scriptCanvas?.SceneTimeline;
                var scriptTimeline  = scriptCanvas?.ScriptTimeline;

                // Clear the existing values
                if (caseContext == null || animation == null || sceneTimeline == null || scriptTimeline == null)
                {
                    this.CurrentScene           = null;
                    this.CurrentLine            = null;
                    this.SceneTimeElapsed       = null;
                    this.SceneTimeRemaining     = null;
                    this.SceneDuration          = null;
                    this.ScenePercentComplete   = default;
                    this.ScriptTimeElapsed      = null;
                    this.ScriptTimeRemaining    = null;
                    this.ScriptPercentComplete  = default;
                    this.ScriptDuration         = null;
                    return;
                }

                // CurrentScene is assigned first because CurrentDesignation, and through it the
                // highlighter id below, is read from it. A missing designation, limit or
                // highlighter id maps to -1, which only matches a highlighter with that id.
                this.CurrentScene = animation;

                this.CurrentHighlighter = this.TranscriptToolkit.Highlighters.FirstOrDefault
                    (h => h.Id == (this.CurrentDesignation?.Limit?.HighlighterId ?? -1));

                this.CurrentLine = await this.GetCurrentLine();

                // Percentages are fractions, not 0 to 100. For example, a scene at 30 s of a 120 s
                // cue range gives 90 s remaining and 0.25. A zero duration makes the double
                // division yield NaN or infinity rather than throw.
                var elapsed = sceneTimeline?.Position ?? TimeSpan.Zero;
                var total = sceneTimeline?.CueRange.Duration ?? TimeSpan.Zero;

                this.SceneDuration          = total;
                this.SceneTimeElapsed       = elapsed;
                this.SceneTimeRemaining     = total - elapsed;
                this.ScenePercentComplete   = (float)(elapsed.TotalSeconds / total.TotalSeconds);

                // The script figures use the script timeline's total range instead of a cue range
                // and are otherwise computed the same way.
                elapsed = scriptTimeline?.Position ?? TimeSpan.Zero;
                total = scriptTimeline?.TotalRange.Duration ?? TimeSpan.Zero;

                this.ScriptDuration         = total;
                this.ScriptTimeElapsed      = elapsed;
                this.ScriptTimeRemaining    = total - elapsed;
                this.ScriptPercentComplete  = (float)(elapsed.TotalSeconds / total.TotalSeconds);
            }
            finally
            {
                caseContext?.Dispose();
            }
        }

        /// <summary>
        /// Returns the transcript line under the playhead for the first deposition segment found
        /// among the content's media drawings. It returns null when there is no such segment or
        /// parent, the case cannot be held, the deposition has no transcript lines, or no line
        /// matches.
        /// </summary>
        private async Task<TranscriptLine?> GetCurrentLine()
        {
            var current = this.CurrentLine;

            // Get the currently playing deposition
            var ds = this.Content.DescendantMediaDrawings
                         .Select(m => m.RecordSet.MediaSourceRecord)
                         .OfType<DepositionSegment>()
                         .FirstOrDefault();

            // Get the underlying transcript
            var deposition = ds?.Parent;
            if (ds == null || deposition == null)
            {
                return null;
            }

            if (!this.ViewModelContext.Case.TryHold(out var caseContext))
            {
                return null;
            }

            try
            {
                // Transcript time is the timeline position shifted by the segment's start time.
                // The throttle compares absolute distance, so backward seeks count too. With the
                // last lookup at 10.0 s, a time of 10.2 s returns the current line, while 10.3 s
                // or 9.7 s goes on to a new lookup.
                var time = this.TimelineModel.Position + ds.Limit.StartTime;
                if (Math.Abs(time.TotalSeconds - _currentLineRefreshLastPosition.TotalSeconds) < _currentLineRefreshInterval.TotalSeconds)
                {
                    return current;
                }

                // The segment whose barcode id equals the current line's VideoId is used only to
                // test whether that line still covers the time.
                var segments = await deposition.GetChildren(caseContext.Repository);
                var deposition_segment = segments.FirstOrDefault
                    (s => s.Limit?.SegmentBarcodeId == current?.VideoId);

                // The throttle mark moves before the range check, so it is also updated when the
                // current line is kept.
                _currentLineRefreshLastPosition = time;

                // See if we're still in the current line
                if (current?.IsInRange(time, deposition_segment, false) is true)
                {
                    return current;
                }

                //  Get all the transcript lines
                if (!deposition.TryGetTranscriptLines(out var lines))
                {
                    return null;
                }

                // Find the new current line
                var index = TranscriptLineExtensions.FindLineIndex
                    (lines, time, segments, false, false);

                // FindLineIndex is given every segment of the deposition; a negative index means
                // no line covers the time and yields null.
                return index >= 0 ? lines[index] : null;
            }
            finally
            {
                caseContext?.Dispose();
            }
        }

        #endregion

        #region Public Properties

        public ITranscriptToolkit TranscriptToolkit { get; }

        /// <summary>
        /// Every assignment raises notifications for CurrentDesignation, SceneDisplayName and
        /// HasSceneRecord, even when the stored value is unchanged.
        /// </summary>
        public TranscriptLine? CurrentLine
        {
            get => _currentLine;
            set
            {
                this.Notifier.SetProperty(ref _currentLine, value);

                this.OnPropertyChanged(nameof(this.CurrentDesignation));
                this.OnPropertyChanged(nameof(this.SceneDisplayName));
                this.OnPropertyChanged(nameof(this.HasSceneRecord));
            }
        }

        public IMediaAnimation? CurrentScene
        {
            get => _currentScene;
            set => this.Notifier.SetProperty(ref _currentScene, value);
        }

        /// <summary>
        /// Null unless the current scene is a DesignationAnimation.
        /// </summary>
        public Designation? CurrentDesignation => (this.CurrentScene as DesignationAnimation)?.Designation;

        /// <summary>
        /// The extra notifications are raised only when SetProperty reports that the value actually
        /// changed.
        /// </summary>
        public Highlighter? CurrentHighlighter
        {
            get => _currentHighlighter;
            set
            {
                if (!this.Notifier.SetProperty(ref _currentHighlighter, value))
                {
                    return;
                }

                this.OnPropertyChanged(nameof(this.HasHighlighter));
                this.OnPropertyChanged(nameof(this.CurrentHighlighter));
            }
        }

        public bool HasHighlighter => this.CurrentHighlighter != null;

        /// <summary>
        /// True only when the current scene is a MediaAnimation whose Record implements
        /// ISceneRecord.
        /// </summary>
        public bool HasSceneRecord => ((this.CurrentScene as MediaAnimation)?.Record as ISceneRecord) != null;

        public string SceneDisplayName
        {
            get
            {
                var record = ((this.CurrentScene as MediaAnimation)?.Record as ISceneRecord);
                // Comparing the nullable IsPhantom with false catches both a missing record and a
                // phantom one. Barcode is therefore read only from a present, non-phantom record;
                // otherwise the result is empty.
                return record?.IsPhantom != false ? string.Empty : record.Barcode;
            }
        }

        public TimeSpan? SceneTimeElapsed
        {
            get => _sceneTimeElapsed;
            set
            {
                if (!this.Notifier.SetProperty(ref _sceneTimeElapsed, value))
                {
                    return;
                }

                this.OnPropertyChanged();
            }
        }

        public TimeSpan? SceneTimeRemaining
        {
            get => _sceneTimeRemaining;
            set
            {
                if (!this.Notifier.SetProperty(ref _sceneTimeRemaining, value))
                {
                    return;
                }

                this.OnPropertyChanged();
            }
        }

        public TimeSpan? SceneDuration
        {
            get => _sceneDuration;
            set
            {
                if (!this.Notifier.SetProperty(ref _sceneDuration, value))
                {
                    return;
                }

                this.OnPropertyChanged();
            }
        }

        public float ScenePercentComplete
        {
            get => _scenePercentComplete;
            set
            {
                if (!this.Notifier.SetProperty(ref _scenePercentComplete, value))
                {
                    return;
                }

                this.OnPropertyChanged();
            }
        }

        /// <summary>
        /// The script figures go only through SetProperty, without the further OnPropertyChanged
        /// call the scene setters make after a change.
        /// </summary>
        public TimeSpan? ScriptTimeElapsed
        {
            get => _scriptTimeElapsed;
            set => this.Notifier.SetProperty(ref _scriptTimeElapsed, value);
        }

        public TimeSpan? ScriptTimeRemaining
        {
            get => _scriptTimeRemaining;
            set => this.Notifier.SetProperty(ref _scriptTimeRemaining, value);
        }

        public TimeSpan? ScriptDuration
        {
            get => _scriptDuration;
            set => this.Notifier.SetProperty(ref _scriptDuration, value);
        }

        public float ScriptPercentComplete
        {
            get => _scriptPercentComplete;
            set => this.Notifier.SetProperty(ref _scriptPercentComplete, value);
        }

        public override bool IsInputFocusable => true;

        #endregion

    }
}
