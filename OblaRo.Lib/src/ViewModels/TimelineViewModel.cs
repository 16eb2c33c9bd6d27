/*
 * Keeps three things in step for a timeline display: a timeline's playback position, its active
 * range and a zoomable view range. Assigning Timeline unbinds the old timeline and subscribes to
 * the new one's position, playback-state and cue-range events. Position events update Position and
 * move the view range so the playhead stays visible. While scrubbing, those events are ignored and
 * playback stays paused until EndScrub. Zooming scales the view range around the playhead or a
 * given center, never below a minimum width. A change to audiovisual settings forces a waveform
 * reload by resetting its source path.
 */
using OblaRo.Drawing.Animation;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.Graphics.Animation;
using Sys = System;
using ITimeline = OblaRo.Graphics.Animation.ITimeline;
using IPlaybackState = OblaRo.Graphics.Animation.IPlaybackState;

namespace OblaRo.ViewModels;

[ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(ITimelineViewModel))]
public class TimelineViewModel
    : ViewModelBase, ITimelineViewModel
{
    /// <summary>
    /// Smallest allowed view width in seconds, 1/32 s; ScaleViewRange clamps any narrower zoom to
    /// it.
    /// </summary>
    const float MinViewRangeDurationSeconds = .03125f;
    ITimeline _timeline;
    TimeRange _activeRange;
    TimeRange _viewRange;
    string _waveformSourcePath;
    bool _didPauseToScrub;
    bool _isScrubbing;
    Sys.TimeSpan _position;
    IWaveformProvider _waveformProvider;
    float _percentComplete;

    public event EventHandler<ValueChangeEventArgs<Sys.TimeSpan>> PositionChanged;
    public event EventHandler<ValueChangeEventArgs<TimeRange>> ViewRangeChanged;

    public TimelineViewModel(IMediaProvider mediaProvider, IViewModelContext viewModelContext)
        : base(viewModelContext)
    {
        // Assigned to the field, not the property, so BindTimeline is not run for this empty
        // timeline.
        _timeline = OblaRo.Drawing.Animation.Timeline.Empty;
        _waveformProvider = mediaProvider.GetWaveformProvider();
    }

    public void ZoomOut()
        => ScaleViewRange(2);

    public void ZoomIn()
        => ScaleViewRange(.5f);

    public void ZoomFull()
        => ViewRange = ActiveRange;

    public void BeginScrub()
    {
        _isScrubbing = true;

        // _didPauseToScrub records whether this call paused playback, so EndScrub resumes only
        // what it paused.
        if(Timeline.IsPlaying)
        {
            Timeline.Pause();
            _didPauseToScrub = true;
        }
    }

    public void EndScrub()
    {
        _isScrubbing = false;

        if(_didPauseToScrub)
        {
            _didPauseToScrub = false;
            Timeline.Play();
        }

        // Seeks 1 ms forward from the current position; the task is not awaited, and any fault is
        // only logged.
        Timeline.Seek(Sys.TimeSpan.FromSeconds(.001), TimelineSeekOrigin.Current)
                .HandleFaulted(LogAspect.Tasks_BackgroundOperation);
    }

    public void SetWaveform(string waveformSourcePath, TimeRange initialViewRange)
    {
        // The view range and source path both change inside one notification suspension scope; the
        // view is recentered on the playhead if needed.
        using(BeginNotifySuspensionScope())
        {
            SetViewRange(initialViewRange, true);
            WaveformSourcePath = waveformSourcePath;
        }
    }

    public void SetViewRange(TimeRange view, bool recenterIfPositionOutOfRange = false)
    {
        if(recenterIfPositionOutOfRange)
        {
            var position = Timeline.Position;
            // Example: view 10–20 s with the playhead at 30 s gives a half duration of 5 s, so the
            // new view is 25–35 s, the same width centered on the playhead.
            if(position > view.End || position < view.Begin)
            {
                var halfDuration = view.Duration.Divide(2);
                view = new TimeRange(position - halfDuration, position + halfDuration);
            }
        }

        ViewRange = view;
    }

    public void RecenterViewRange(Sys.TimeSpan centerPosition, float scaleFactor = 1)
        => ScaleViewRange(scaleFactor, centerPosition);

    public void ScaleViewRange(float factor, Sys.TimeSpan? centerPosition = null)
    {
        var range = ViewRange;
        // Example: ZoomIn on view 10–20 s with the playhead at 14 s. The duration becomes 5 s,
        // elapsed 4 s scales to 2 s, so begin is 12 s and end 17 s. The playhead stays 40% of the
        // way into the view.
        var duration = Sys.TimeSpan.FromSeconds(range.Duration.TotalSeconds * factor);

        if(duration.TotalSeconds < MinViewRangeDurationSeconds) // anti-microzoom
            duration = Sys.TimeSpan.FromSeconds(MinViewRangeDurationSeconds);

        // With an explicit center, the playhead is ignored and the new range is simply centered on
        // that position.
        if(centerPosition.HasValue)
        {
            var halfDuration = Sys.TimeSpan.FromSeconds(duration.TotalSeconds / 2);
            ViewRange = new TimeRange(centerPosition.Value - halfDuration, centerPosition.Value + halfDuration);
            return;
        }

        var position = Position;
        var elapsed = position - range.Begin;
        var elapsedScaled = Sys.TimeSpan.FromSeconds(elapsed.TotalSeconds * factor);
        var begin = position - elapsedScaled;
        var end = begin + duration;

        ViewRange = new TimeRange(begin, end);
    }

    protected void BindTimeline(ITimeline timeline)
    {
        timeline.PositionChanged += Timeline_PositionChanged;
        timeline.PlaybackStateChanged += Timeline_StateChanged;
        timeline.CueRangeChanged += Timeline_CueRangeChanged;
        OblaRoContext.AppSettings.Audiovisuals.PropertyChanged += AudiovisualSettings_PropertyChanged;

        // Ranges and position are copied only from an initialized, non-empty timeline. Otherwise
        // Timeline_StateChanged sets ActiveRange once initialization is reported.
        if(timeline.PlaybackState.IsInitialized && !timeline.IsEmpty)
        {
            ActiveRange = timeline.TotalRange;
            // Passing true keeps the timeline from being sought back to its own position.
            SetPositionInternal(timeline.Position, true)
                .HandleFaulted(LogAspect.Tasks_BackgroundOperation);

            ((IDispatcher)OblaRoContext.MainThreadDispatcher).InvokeAsync(async () =>
            {
                // An opportunity to update the UI before rendering completes
                await Task.Delay(100);
                // Runs on the main thread dispatcher after a 100 ms delay and re-raises the
                // timeline, range and position notifications.
                OnPropertyChanged(nameof(Timeline));
                OnPropertyChanged("Timeline.TotalRange");
                OnPropertyChanged(nameof(ViewRange));
                OnPropertyChanged(nameof(ActiveRange));
                OnPropertyChanged(nameof(Position));
            }).HandleFaulted(LogAspect.Tasks_BackgroundOperation);
        }
    }

    protected void UnbindTimeline(ITimeline timeline)
    {
        timeline.PositionChanged -= Timeline_PositionChanged;
        timeline.PlaybackStateChanged -= Timeline_StateChanged;
        timeline.CueRangeChanged -= Timeline_CueRangeChanged;
        OblaRoContext.AppSettings.Audiovisuals.PropertyChanged -= AudiovisualSettings_PropertyChanged;
        // Clears ActiveRange so the unbound timeline's range does not linger.
        ActiveRange = TimeRange.Empty;
    }

    protected virtual void OnTimelinePositionChanged()
    {
        // While scrubbing, the user drives Position, so timeline position events are dropped.
        if(_isScrubbing)
            return;

        var originalPosition = Position;
        var tlPosition = Timeline.Position;
        var viewRange = ViewRange;

        SetPositionInternal(tlPosition, true)
            .HandleFaulted(LogAspect.Tasks_BackgroundOperation);

        // Example: view 0–10 s, RepositionToCenter false, playhead at 11 s. The center becomes 11
        // + 4 = 15 s, so the view becomes 10–20 s with the playhead 10% in. In every other
        // out-of-view case, the view is centered on the playhead.
        if(!viewRange.Contains(tlPosition))
        {
            var positionIsPastEnd = tlPosition > viewRange.End;
            if(!RepositionToCenter && positionIsPastEnd)
                RecenterViewRange(tlPosition + viewRange.Duration.Multiply(.4f), 1);
            else
                RecenterViewRange(tlPosition);
        }

        // Raised on every accepted timeline position change, whether or not the view moved.
        PositionChanged?.Invoke(this, new ValueChangeEventArgs<Sys.TimeSpan>(tlPosition, originalPosition));
    }

    async Task SetPositionInternal(Sys.TimeSpan position, bool doNotPropagateToTimeline = false)
    {
        var range = ActiveRange;
        var delay = false;

        // Only when ActiveRange is set and the timeline restricts position to its cue range is the
        // position clamped to ActiveRange. delay records that clamping happened, which adds a 100
        // ms wait before notifications.
        if(!range.IsEmpty && Timeline.IsPositionRestrictedToCueRange)
        {
            delay = !range.Contains(position);
            position = position.Constrain(range.Begin, range.End);
        }

        // The name passed here is SetPositionInternal; the Position notification is raised
        // explicitly further down.
        Notifier.SetProperty(ref _position, position, nameof(SetPositionInternal));
        if(!doNotPropagateToTimeline)
            await Timeline.Seek(position, TimelineSeekOrigin.Begin);

        if(delay)
            await Task.Delay(100);

        // A fraction of total duration; for example, 30 s into a 120 s timeline gives 0.25.
        PercentComplete = (float)(position.TotalSeconds / Timeline.TotalRange.Duration.TotalSeconds);
        OnPropertyChanged(nameof(Position));
        OnPropertyChanged(nameof(TimeElapsed));
        OnPropertyChanged(nameof(TimeRemaining));
    }

    /// <summary>
    /// A cue range change re-checks the current view and recenters it if the playhead is now
    /// outside it.
    /// </summary>
    void Timeline_CueRangeChanged(object sender, ValueChangeEventArgs<TimeRange> e) => SetViewRange(ViewRange, true);
    void Timeline_PositionChanged(object sender, ValueChangeEventArgs<Sys.TimeSpan> e) => OnTimelinePositionChanged();

    void Timeline_StateChanged(object sender, ChangeEventArgs<IPlaybackState> e)
    {
        if(e.Value?.IsInitialized ?? false)
        {
            // Only the change from uninitialized to initialized copies TotalRange into
            // ActiveRange.
            if(e.PreviousValue?.IsInitialized != true)
            {
                ActiveRange = Timeline.TotalRange;
                // In case the view doesn't get refreshed
                SetViewRange(ViewRange, true);
            }
        }

        // Every playback state change re-evaluates the timeline commands, initialized or not.
        ViewModelContext.CommandManager.InvalidateTimelineCommands();
    }

    void AudiovisualSettings_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        var source = WaveformSourcePath;
        // Setting null and then the same path makes two real changes, so the bound waveform
        // reloads even though the path is unchanged.
        WaveformSourcePath = null;
        WaveformSourcePath = source;
    }

    public bool RepositionToCenter { get; set; }

    /// <summary>
    /// Clamped at zero, because recentering near the start can give the view range a negative
    /// begin.
    /// </summary>
    public Sys.TimeSpan FirstVisibleTime => Sys.TimeSpan.FromSeconds(Sys.Math.Max(0, ViewRange.Begin.TotalSeconds));

    /// <summary>
    /// Capped at the timeline's total duration, since the view may extend past the end.
    /// </summary>
    public Sys.TimeSpan LastVisibleTime => Sys.TimeSpan.FromSeconds(Sys.Math.Min(Timeline.TotalRange.Duration.TotalSeconds, ViewRange.End.TotalSeconds));

    public Sys.TimeSpan Position
    {
        get => _position;
        // Setting Position seeks the timeline without awaiting; the field updates before the seek
        // finishes.
        set => SetPositionInternal(value).HandleFaulted(LogAspect.Tasks_BackgroundOperation);
    }

    public TimeRange ActiveRange
    {
        get => _activeRange;
        set
        {
            if(!Notifier.SetProperty(ref _activeRange, value))
                return;

            OnPropertyChanged(nameof(FirstVisibleTime));
            OnPropertyChanged(nameof(LastVisibleTime));
            OnPropertyChanged(nameof(ActiveRange));
        }
    }

    public TimeRange ViewRange
    {
        get => _viewRange;
        set
        {
            // previousRange supplies the old value for ViewRangeChanged, which is raised before
            // the property notifications.
            if(!Notifier.SetProperty(ref _viewRange, value, out var previousRange))
                return;

            var args = new ValueChangeEventArgs<TimeRange>(value, previousRange);
            ViewRangeChanged?.Invoke(this, args);

            OnPropertyChanged(nameof(FirstVisibleTime));
            OnPropertyChanged(nameof(LastVisibleTime));
            OnPropertyChanged(nameof(ViewRange));
        }
    }

    public ITimeline Timeline
    {
        get => _timeline;
        set
        {
            var currentValue = _timeline;
            if(!Notifier.SetProperty(ref _timeline, value))
                return;

            // Events move from the old timeline to the new one only when the value really changed.
            // Clearing Timeline resets Position to zero without seeking.
            if(currentValue != null)
                UnbindTimeline(currentValue);

            if(value != null)
                BindTimeline(value);
            else
                SetPositionInternal(Sys.TimeSpan.Zero, true).HandleFaulted(LogAspect.Tasks_BackgroundOperation);

            OnPropertyChanged(nameof(Position));
            OnPropertyChanged(nameof(TimeElapsed));
            OnPropertyChanged(nameof(TimeRemaining));
            OnPropertyChanged(nameof(Timeline));
        }
    }

    public float PercentComplete
    {
        get => _percentComplete;
        private set => Notifier.SetProperty(ref _percentComplete, value);
    }

    public string WaveformSourcePath
    {
        get => _waveformSourcePath;
        private set => Notifier.SetProperty(ref _waveformSourcePath, value);
    }

    public IWaveformProvider WaveformProvider
    {
        get => _waveformProvider;
        private set => Notifier.SetProperty(ref _waveformProvider, value);
    }

    public Sys.TimeSpan TimeElapsed => Position;
    /// <summary>
    /// Measured against the full timeline duration, not the active or view range.
    /// </summary>
    public Sys.TimeSpan TimeRemaining => Timeline.TotalRange.Duration - Position;
}
