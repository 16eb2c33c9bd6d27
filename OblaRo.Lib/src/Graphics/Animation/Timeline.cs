/*
 * Keeps a playback position inside a total time range and a cue range, and moves it on play,
 * pause, seek and continuous-seek requests. Public methods check the Can flags and the current
 * state, then call the internal methods, which run the virtual hooks and then set the state, flags
 * and notifications together. With its own clock, a timer recomputes the position from an anchor
 * time and position taken when play starts; continuous seeking uses a second timer with its own
 * anchors. The stored position is written only in OnPositionChanged, which SeekToInternal calls
 * after clamping and which starts cue-end and range-end handling.
 */
using OblaRo.Extensions;

namespace OblaRo.Graphics.Animation;

public class Timeline : ConstructibleObject<Timeline>, ITimeline
{
    /// <summary>
    /// Creates a self-clocked timeline with an empty total range that is already Paused; no
    /// position is sought.
    /// </summary>
    public Timeline() : this(true, TimeRange.Empty, default) { }

    /// <summary>
    /// Without a range or a position the state stays NotInitialized. The seek is started but not
    /// awaited, and its target is clamped to the total range set above; the Paused state records
    /// the requested position, not the clamped one.
    /// </summary>
    public Timeline(bool hasOwnClock, TimeRange? range = null, TimeSpan? position = null)
    {
        this.HasClock = hasOwnClock;
        this.CanPlay = true;

        if (range is { } r)
        {
            this.TotalRange = r;
            this.PlaybackState = Graphics.Animation.PlaybackState.Paused();
        }

        if (position is { } p)
        {
            this.Seek(p).HandleFaulted(LogAspect.Tasks_BackgroundOperation);
            this.PlaybackState = Graphics.Animation.PlaybackState.Paused(lastKnownPosition: p);
        }
    }

    /// <summary>
    /// Copies the ranges, the cue restriction and the position, but not the playback state or the
    /// Can flags. The total range goes first because its setter clamps the cue range, which the
    /// next line then overwrites with the source's cue range; the seek is not awaited.
    /// </summary>
    public override void CopyTo(Timeline destination, bool deepCopy = false)
    {
        destination.TotalRange = this.TotalRange;
        destination.CueRange = this.CueRange;
        destination.IsPositionRestrictedToCueRange = this.IsPositionRestrictedToCueRange;
        destination.Seek(this.Position).HandleFaulted(LogAspect.Tasks_BackgroundOperation);
    }

    #region Events

    public event EventHandler? EndCueRange;
    public event EventHandler<ValueChangeEventArgs<TimeRange>>? CueRangeChanged;
    public event EventHandler<ValueChangeEventArgs<TimeSpan>>? PositionChanged;
    public event EventHandler<ChangeEventArgs<IPlaybackState>>? PlaybackStateChanged;

    #endregion Events

    #region Methods

    /// <summary>
    /// Replaces the cue range, which also overwrites the end target and clears the pause target
    /// through OblaRoRangeChanged, so the targets are assigned after it.
    /// </summary>
    public async Task<bool> Play(TimeSpan begin, TimeSpan end, TimeSpan? seekToOnPause = null, TimeSpan? seekToOnEnded = null, TimeRange? setCueRangeOnPause = null)
    {
        this.CueRange = new TimeRange(begin, end);
        this.SeekToOblaRoEnd = seekToOnEnded;
        this.SeekToOnPause = seekToOnPause;
        this.SetCueRangeOnPause = setCueRangeOnPause;

        // Play then starts from begin; when begin equals end, the position already sits at the cue
        // end and Play returns false.
        await this.SeekToInternal(begin);
        return await this.Play();
    }
    public async Task<bool> Play()
    {
        // An already playing timeline reports success without restarting.
        if (this.IsPlaying)
            return true;

        using (this.BeginNotifySuspensionScopeLocked())
        {
            // Play starts only from the Paused state, with CanPlay set and the position not at the
            // cue end, and it always starts at rate 1.
            if (!this.CanPlay || !this.PlaybackState.IsPaused || this.Position.IsEquivalent(this.CueRange.End))
                return false;
        }

        await this.PlayInternal(1);

        return true;
    }

    public async Task<bool> Pause()
    {
        if (this.IsPaused)
            return true;

        // This is passed on as the new CanPlay, so play stays allowed only if the pause happens
        // before the cue end.
        var shouldBeAtEndWhenPaused = !this.Position.IsEquivalent(this.CueRange.End);
        // All flags are read before PauseInternal changes them; only Playing or
        // ContinuouslySeeking can be paused.
        var canPause = this.CanPause && this.PlaybackState.IsRunning;
        var canSeekForward = !this.IsAtEnd && this.CanSeekForward && this.PlaybackState.IsInitialized;
        var canSeekBackward = !this.IsAtBegin && this.CanSeekBackward && this.PlaybackState.IsInitialized;

        if (!canPause)
            return false;

        await this.PauseInternal(shouldBeAtEndWhenPaused, canSeekForward, canSeekBackward);
        return true;
    }

    public Task<bool> Seek(TimeSpan offset, TimelineSeekOrigin origin = TimelineSeekOrigin.Begin)
    {
        // With the Begin origin, and with any unlisted origin, the offset is an absolute position.
        // Example: origin Current at 5s with offset -2s targets 3s; SeekToInternal then clamps the
        // result.
        TimeSpan value = offset;

        switch (origin)
        {
            case TimelineSeekOrigin.Current: value = this.Position + offset; break;
            case TimelineSeekOrigin.CueBegin: value = this.CueRange.Begin + offset; break;
            case TimelineSeekOrigin.CueEnd: value = this.CueRange.End + offset; break;
            case TimelineSeekOrigin.End: value = this.TotalRange.End + offset; break;
            default: break;
        }

        return this.SeekToInternal(value);
    }
    public async Task<bool> ContinuouslySeek(float rate)
    {
        // A rate equivalent to zero means stop, so the timeline pauses instead.
        if (rate.IsEquivalentToZero())
            return await this.Pause();

        // Any other rate, negative for backward, starts or retargets the continuous seek, and this
        // path always reports true.
        this.ContinuouslySeekInternal(rate);
        return true;
    }

    public bool ResetCueRange()
    {
        var range = this.CueRange;
        var totalRange = this.TotalRange;

        // Returns false when the cue range already spans the whole total range, so no change
        // events fire.
        if (range.Begin == totalRange.Begin && range.End == totalRange.End)
            return false;

        this.CueRange = totalRange;
        return true;
    }
    public async Task<bool> SetPlaybackState(IPlaybackState newState)
    {
        // Order matters: position first, then cue range, then run state. Setting the cue range
        // clears any pause target and resets the end target.
        if (newState.LastKnownPosition.HasValue)
            await this.Seek(newState.LastKnownPosition.Value);

        if (newState.CueRange.HasValue)
            this.CueRange = newState.CueRange.Value;

        // A running state with a speed other than 1 is replayed as a continuous seek at that
        // speed, and speed 1 plays normally. Every non-running state, including NotInitialized and
        // Error, leads to a pause.
        if (newState.IsRunning)
        {
            if (newState.Speed != 1)
                return await this.ContinuouslySeek(newState.Speed);
            else
                return await this.Play();
        }

        return await this.Pause();
    }

    protected virtual void OnEnded()
        => this.PauseInternal(false, false, true).HandleFaulted(LogAspect.Tasks_BackgroundOperation);

    protected virtual async Task OblaRoEnd()
    {
        // Pauses first, then moves to the end target, which OblaRoRangeChanged sets to the cue end
        // on each cue change. EndCueRange is raised without waiting for its handlers.
        await this.Pause();

        if (this.SeekToOblaRoEnd is { } seekEnd)
            await this.SeekToInternal(seekEnd);

        this.Notifier.RaiseEvent(this.EndCueRange)
            .HandleFaulted(LogAspect.Tasks_BackgroundOperation);
    }

    protected virtual void OnPositionChanged(TimeSpan playerPosition)
    {
        var totalRange = this.TotalRange;
        var currentTime = this.Position;
        // Positions are compared as whole milliseconds, so a change smaller than a millisecond is
        // dropped by the changed check below.
        var currentTicks = (long)currentTime.TotalMilliseconds;
        var beginTimeTicks = (long)totalRange.Begin.TotalMilliseconds;
        var endTimeTicks = (long)totalRange.End.TotalMilliseconds;
        var clampedTicks = Math.Max(beginTimeTicks, Math.Min((long)playerPosition.TotalMilliseconds, endTimeTicks));

        var isBegin1 = currentTicks == beginTimeTicks;
        var isEnd1 = currentTicks == endTimeTicks;
        var isBegin2 = clampedTicks == beginTimeTicks;
        var isEnd2 = clampedTicks == endTimeTicks;
        // atEnd is true only on the move into the total end, so OnEnded runs on arrival and not
        // again while the position stays there.
        var atEnd = !isEnd1 && isEnd2;
        var changed = clampedTicks != currentTicks;

        var cueEndTime = this.CueRange.End;
        var isPlaying = this.IsPlaying;
        var atCueEnd = currentTime >= cueEndTime;
        var shouldAtCueEnd = playerPosition >= cueEndTime;
        // Cue-end handling fires only while playing and only when crossing the cue end from before
        // it. Example: total 0–10s, cue end 8s, playing at 7.9s, player reports 8.03s: the
        // position is snapped to 8s and end handling starts.
        var atOrPassedCueEnd = isPlaying && !atCueEnd && shouldAtCueEnd;

        if (!changed)
            return;

        // A position that overshoots is snapped to the cue end or the total end; otherwise the
        // reported position is stored unchanged.
        if (atOrPassedCueEnd)
            playerPosition = this.CueRange.End;
        else if (atEnd)
            playerPosition = this.TotalRange.End;

        // The position is stored and PositionChanged raised before end handling, so the Pause
        // inside OblaRoEnd sees the snapped position and passes CanPlay as false.
        this._position = playerPosition;
        this.PositionChanged?.Invoke(this, new(playerPosition, currentTime));

        if (atOrPassedCueEnd)
            this.OblaRoEnd().HandleFaulted(LogAspect.Tasks_BackgroundOperation);

        if (atEnd)
            this.OnEnded();

        // The edge properties are refreshed whenever the old or the new position lies on a total
        // range edge.
        if (isBegin1 || isEnd1 || isBegin2 || isEnd2)
        {
            this.OnPropertyChanged(nameof(this.IsAtBegin));
            this.OnPropertyChanged(nameof(this.IsAtEnd));
        }
    }

    protected virtual Task OnPlaying(float playbackRate)
    {
        // Only a timeline with its own clock moves the position by timer: the first tick comes at
        // once, then one every 33 ms.
        if (this.HasClock)
            this._playbackIntervalTimer = new(this.OnPlaybackInterval, this, 0, 33);

        return Task.CompletedTask;
    }

    /// <summary>
    /// The pause target and the cue range to apply on pause are each used only once.
    /// </summary>
    protected virtual async Task OnPausing()
    {
        if (this.SeekToOnPause is { } seekPause)
        {
            this.SeekToOnPause = null;
            await this.SeekToInternal(seekPause);
        }

        if (this.SetCueRangeOnPause is { } cueRangePause)
        {
            this.SetCueRangeOnPause = null;
            this.CueRange = cueRangePause;
        }
    }

    /// <summary>
    /// Hook called inside ContinuouslySeekInternal before the state and flags change.
    /// </summary>
    protected virtual void OnContinuousSeeking()
    {

    }

    /// <summary>
    /// Hook awaited with the final, clamped target before the position is stored.
    /// </summary>
    protected virtual Task OnSeeking(TimeSpan position) => Task.CompletedTask;

    protected async Task PlayInternal(float playbackRate)
    {
        // The hook runs before the anchors are set, so timer ticks that arrive first find them
        // null and do nothing.
        await this.OnPlaying(playbackRate);

        using (this.BeginNotifySuspensionScopeLocked())
        {
            this.PlaybackRate = playbackRate;
            this.PlaybackState = Graphics.Animation.PlaybackState.Playing(playbackRate);
            this._isPlaying = true;
            // Anchors for OnPlaybackInterval, which works out the position from the time elapsed
            // since this moment.
            this._playbackBeginPosition = this.Position;
            this._playbackBegin = DateTime.Now;
            this.CanPlay = false;
            this.CanPause = true;
            this.CanSeekForward = true;
            this.CanSeekBackward = true;
            // Clearing the continuous rate also clears its anchors, so ticks of the continuous
            // seek timer stop moving the position.
            this.ContinuousSeekRate = null;
            this.OnPropertyChanged(nameof(this.IsSeekingForward));
            this.OnPropertyChanged(nameof(this.IsSeekingBackward));
            this.OnPropertyChanged(nameof(this.Speed));
            this.OnPropertyChanged(nameof(this.IsPaused));
            this.OnPropertyChanged(nameof(this.IsPlaying));
        }
    }

    protected async Task PauseInternal(bool canPlay, bool canSeekForward, bool canSeekBackward, PlaybackState? newStateIfNotPaused = null)
    {
        // The hook can seek to the pause target while the state still reads as running, before
        // anything here is reset.
        await this.OnPausing();

        using (this.BeginNotifySuspensionScopeLocked())
        {
            this.PlaybackState = newStateIfNotPaused ?? Graphics.Animation.PlaybackState.Paused();
            this._isPlaying = false;
            this._playbackBeginPosition = null;
            this._playbackBegin = null;
            this.CanPlay = canPlay;
            this.CanPause = false;
            this.CanSeekForward = canSeekForward;
            this.CanSeekBackward = canSeekBackward;
            this.ContinuousSeekRate = null;
            this.OnPropertyChanged(nameof(this.IsSeekingForward));
            this.OnPropertyChanged(nameof(this.IsSeekingBackward));
            this.OnPropertyChanged(nameof(this.Speed));
            this.OnPropertyChanged(nameof(this.IsPaused));
            this.OnPropertyChanged(nameof(this.IsPlaying));

            // Both timers are disposed here, so clock-driven position updates stop.
            if (this._continuousSeekIntervalTimer is { } continuousSeekInterval)
            {
                continuousSeekInterval.Dispose();
                this._continuousSeekIntervalTimer = null;
            }

            if (this._playbackIntervalTimer is { } playbackIntervalTimer)
            {
                playbackIntervalTimer.Dispose();
                this._playbackIntervalTimer = null;
            }
        }
    }

    protected void ContinuouslySeekInternal(float rate)
    {
        using (this.BeginNotifySuspensionScopeLocked())
        {
            // The playback rate returns to 1, so Speed reports the continuous rate and
            // IsSeekingForward depends on that rate alone.
            this.PlaybackRate = 1;
            this.OnContinuousSeeking();
            this.PlaybackState = Graphics.Animation.PlaybackState.ContinuouslySeeking(rate);
            this._isPlaying = false;
            this._playbackBeginPosition = null;
            this._playbackBegin = null;
            this.CanPlay = false;
            this.CanPause = true;
            this.CanSeekForward = true;
            this.CanSeekBackward = true;
            // A new rate re-anchors at the current position and time; repeating the same rate
            // keeps the old anchors.
            this.ContinuousSeekRate = rate;
            this.OnPropertyChanged(nameof(this.IsSeekingForward));
            this.OnPropertyChanged(nameof(this.IsSeekingBackward));
            this.OnPropertyChanged(nameof(this.Speed));
            this.OnPropertyChanged(nameof(this.IsPaused));
            this.OnPropertyChanged(nameof(this.IsPlaying));

            // The timer is created once per continuous seek, so a later rate change keeps its
            // period. The period is ContinuousSeekInterval in seconds, 1/60 by default.
            if (this._continuousSeekIntervalTimer is null)
            {
                var continuousSeekInterval = this._continuousSeekInterval;

                this._continuousSeekIntervalTimer = new(this.OnContinuouslySeekByInterval, this,
                    TimeSpan.Zero, TimeSpan.FromSeconds(continuousSeekInterval));
            }
        }
    }
    protected async Task<bool> SeekToInternal(TimeSpan position)
    {
        var range = this.TotalRange;
        // The target is first clamped to the total range. If it equals the current position,
        // nothing else runs, the cue restriction included.
        position = position.Constrain(range.Begin, range.End);

        if (position == this.Position)
            return true;

        if (this.IsPositionRestrictedToCueRange)
            position = position.Constrain(this.CueRange);

        await this.OnSeeking(position);
        this.OnPositionChanged(position);

        // Edges are judged against the total range, not the cue range. Example: with total 0–10s,
        // a target of 12s is clamped to 10s, so the timeline pauses and forward seeking is
        // disabled.
        var isBegin = position <= range.Begin;
        var isEnd = position >= range.End;

        if (isBegin || isEnd)
            await this.Pause();

        // A timeline that is not playing may play again unless it is continuously seeking.
        if (!this.IsPlaying)
            this.CanPlay = !this.IsContinuouslySeeking;

        // The seek flags stay false until the state is an initialized one.
        this.CanSeekForward = !isEnd && this.PlaybackState.IsInitialized;
        this.CanSeekBackward = !isBegin && this.PlaybackState.IsInitialized;
        return true;
    }

    #endregion Methods

    #region Fields

    private bool _isPlaying;
    private bool _canPlay;
    private bool _canPause;
    private bool _canSeekForward;
    private bool _canSeekBackward;
    private float _continuousSeekInterval = 1f / 60;
    private float _playbackRate = 1;
    private TimeRange _totalRange;
    private TimeSpan _position = default;
    private bool _isPositionRestrictedToCueRange;
    /// <summary>
    /// Starts NotInitialized; the constructors change it to Paused when given a range or a
    /// position.
    /// </summary>
    private IPlaybackState _playbackState = Graphics.Animation.PlaybackState.NotInitialized;
    /// <summary>
    /// Playback anchors: the wall time and position when playing began; both are null while not
    /// playing.
    /// </summary>
    private DateTime? _playbackBegin;
    private TimeSpan? _playbackBeginPosition;
    private Timer? _playbackIntervalTimer;
    private TimeRange _cueRange;
    /// <summary>
    /// Continuous seek anchors, set and cleared by the ContinuousSeekRate setter.
    /// </summary>
    private DateTime? _continuousSeekBegin;
    private TimeSpan? _continuousSeekBeginPosition;
    private Timer? _continuousSeekIntervalTimer;
    private float? _continuousSeekRate;

    #endregion Fields

    #region Properties

    /// <summary>
    /// Before any change this is default(PlaybackState): NotInitialized, the enum's first value,
    /// with speed 1 because of the offset storage.
    /// </summary>
    public IPlaybackState PreviousPlaybackState { get; private set; } = default(PlaybackState);
    protected float PlaybackRate
    {
        get => this._playbackRate;
        private set => this.Notifier.SetProperty(ref this._playbackRate, value);
    }
    public IPlaybackState PlaybackState
    {
        get => this._playbackState;
        private set
        {
            // An unchanged value returns early without events. Otherwise the old state is kept as
            // PreviousPlaybackState before the dependent properties and PlaybackStateChanged are
            // notified.
            if (!this.Notifier.SetProperty(ref this._playbackState, value, out var oldValue))
                return;

            this.PreviousPlaybackState = oldValue;

            this.OnPropertyChanged(nameof(this.IsAtBegin));
            this.OnPropertyChanged(nameof(this.IsAtEnd));
            this.OnPropertyChanged(nameof(this.IsSeekingForward));
            this.OnPropertyChanged(nameof(this.IsSeekingBackward));
            this.OnPropertyChanged(nameof(this.Speed));
            this.OnPropertyChanged(nameof(this.IsPaused));
            this.OnPropertyChanged(nameof(this.PreviousPlaybackState));

            this.Notifier.RaiseEvent(this.PlaybackStateChanged, new ChangeEventArgs<IPlaybackState>(value, oldValue));
            this.OnPropertyChanged();
        }
    }
    public TimeSpan Position => this._position;
    public TimeRange TotalRange
    {
        get => this._totalRange;
        protected set
        {
            if (!this.Notifier.SetProperty(ref this._totalRange, value, out _))
                return;

            // The cue range is clamped to the new total range; a cue end of zero means unset
            // and takes the total end.
            var range = this.CueRange;
            var cueBeginTime = range.Begin;
            var cueEndTime = range.End;

            if (cueBeginTime < value.Begin)
                cueBeginTime = value.Begin;

            if (cueEndTime == TimeSpan.Zero || cueEndTime > value.End)
                cueEndTime = value.End;

            // Example: a cue of 0–12s under a new total of 0–10s becomes 0–10s, and setting it
            // runs the cue change handling.
            this.CueRange = new(cueBeginTime, cueEndTime);
            this.OnPropertyChanged();
        }
    }
    /// <summary>
    /// Both edge flags can be true only while paused.
    /// </summary>
    public bool IsAtBegin => this.IsPaused && this.Position <= this.TotalRange.Begin;
    public bool IsAtEnd => this.IsPaused && this.Position >= this.TotalRange.End;
    public bool IsPlaying => this._isPlaying;
    public bool IsPaused => !this.IsPlaying && !this.IsContinuouslySeeking;
    public bool IsSeekingForward
    {
        get
        {
            // A positive continuous rate counts as forward; otherwise a playback rate above zero
            // but not 1, such as 2, does.
            if (this.ContinuousSeekRate is > 0)
                return true;

            var playbackRate = this.PlaybackRate;
            return playbackRate > 0 && playbackRate != 1;
        }
    }
    public bool IsSeekingBackward
    {
        get
        {
            if (this.ContinuousSeekRate is < 0)
                return true;

            return this.PlaybackRate < 0;
        }
    }
    /// <summary>
    /// The continuous rate wins while it is set; otherwise the playback rate is reported.
    /// </summary>
    public float Speed => this.ContinuousSeekRate ?? this.PlaybackRate;
    /// <summary>
    /// A null rate counts as zero, so it means no continuous seek.
    /// </summary>
    public bool IsContinuouslySeeking => !this._continuousSeekRate.GetValueOrDefault().IsEquivalentToZero();
    public float ContinuousSeekInterval
    {
        get => this._continuousSeekInterval;
        set => this.Notifier.SetProperty(ref this._continuousSeekInterval, value);
    }
    public float? ContinuousSeekRate
    {
        get => this._continuousSeekRate;
        private set
        {
            // The rate and its anchors change together under the lock, and the notifications
            // follow after the lock is released.
            using (SyncLock.Lock())
            {
                if (!this.Notifier.SetProperty(ref this._continuousSeekRate, value, out _))
                    return;

                if (value is not null)
                {
                    this._continuousSeekBeginPosition = this.Position;
                    this._continuousSeekBegin = DateTime.Now;
                }
                else
                {
                    this._continuousSeekBeginPosition = null;
                    this._continuousSeekBegin = null;
                }
            }

            this.OnPropertyChanged(nameof(this.IsSeekingForward));
            this.OnPropertyChanged(nameof(this.IsSeekingBackward));
            this.OnPropertyChanged(nameof(this.Speed));
            this.OnPropertyChanged(nameof(this.IsPaused));
            this.OnPropertyChanged();
        }
    }
    /// <summary>
    /// Each Can flag is set under the shared lock.
    /// </summary>
    public bool CanPlay
    {
        get => this._canPlay;
        private set { using (SyncLock.Lock()) this.Notifier.SetProperty(ref this._canPlay, value); }
    }
    public bool CanPause
    {
        get => this._canPause;
        private set { using (SyncLock.Lock()) this.Notifier.SetProperty(ref this._canPause, value); }
    }
    public bool CanSeekForward
    {
        get => this._canSeekForward;
        private set { using (SyncLock.Lock()) this.Notifier.SetProperty(ref this._canSeekForward, value); }
    }
    public bool CanSeekBackward
    {
        get => this._canSeekBackward;
        private set { using (SyncLock.Lock()) this.Notifier.SetProperty(ref this._canSeekBackward, value); }
    }
    public TimeRange CueRange
    {
        get => this._cueRange;
        set
        {
            // The change handling is not awaited, so CueRangeChanged can arrive after this setter
            // returns.
            if (!this.Notifier.SetProperty(ref this._cueRange, value, out var oldCueRange))
                return;

            this.OblaRoRangeChanged(value, oldCueRange).HandleFaulted(LogAspect.Tasks_BackgroundOperation);
            this.OnPropertyChanged();
        }
    }
    public bool IsEmpty => this.TotalRange.IsEmpty;
    public bool HasClock { get; }
    public bool IsPositionRestrictedToCueRange
    {
        get => this._isPositionRestrictedToCueRange;
        set => this.Notifier.SetProperty(ref this._isPositionRestrictedToCueRange, value);
    }

    /// <summary>
    /// Shared empty timeline with no own clock, created Paused.
    /// </summary>
    public static ITimeline Empty { get; } = new Timeline(false, TimeRange.Empty);
    /// <summary>
    /// Target applied after cue-end handling; each cue range change resets it to the new cue end.
    /// </summary>
    public TimeSpan? SeekToOblaRoEnd { get; private set; }
    public TimeSpan? SeekToOnPause { get; private set; }
    public TimeRange? SetCueRangeOnPause { get; private set; }

    #endregion Properties

    #region Internal

    /// <summary>
    /// Timer callback: the position is the start position plus the elapsed wall time times the
    /// rate. Example: started at 3s, 2s elapsed at rate 1 gives 5s. A tick while the anchors are
    /// null does nothing.
    /// </summary>
    private void OnPlaybackInterval(object? state)
    {
        var playbackRate = this.PlaybackRate;

        if (this._playbackBegin is not { } beginDateTime ||
            this._playbackBeginPosition is not { } beginPosition)
        {
            return;
        }

        var delta = (DateTime.Now - beginDateTime).Multiply(playbackRate);
        var position = beginPosition + delta;

        this.SeekToInternal(position).HandleFaulted(LogAspect.Tasks_BackgroundOperation);
    }
    /// <summary>
    /// Same computation using the continuous rate, which may be negative: started at 10s, rate -2,
    /// 1.5s elapsed gives 7s.
    /// </summary>
    private void OnContinuouslySeekByInterval(object? state)
    {
        if (this._continuousSeekBegin is not { } beginDateTime ||
            this._continuousSeekBeginPosition is not { } beginPosition ||
            this._continuousSeekRate is not { } playbackRate)
        {
            return;
        }

        var delta = (DateTime.Now - beginDateTime).Multiply(playbackRate);
        var position = beginPosition + delta;

        this.SeekToInternal(position).HandleFaulted(LogAspect.Tasks_BackgroundOperation);
    }
    private async Task OblaRoRangeChanged(TimeRange value, TimeRange previous)
    {
        // Only a restricted timeline is moved up to a cue begin that now lies ahead of it.
        if (this.Position < value.Begin && this.IsPositionRestrictedToCueRange)
            await this.SeekToInternal(value.Begin);

        this.SeekToOblaRoEnd = value.End;
        this.SeekToOnPause = null;

        // Shrinking the cue range below a playing position starts end handling at once.
        if (this.IsPlaying && this.Position > value.End)
            await this.OblaRoEnd();

        ValueChangeEventArgs<TimeRange> args = new(value, previous);
        // Unlike the other events here, this one is awaited, so it follows the seek and end
        // handling above.
        await this.Notifier.RaiseEvent(this.CueRangeChanged, args);
    }

    #endregion Internal
}
