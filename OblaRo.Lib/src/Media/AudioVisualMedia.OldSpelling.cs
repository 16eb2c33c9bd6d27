/*
 * Wraps a player obtained from the media context and exposes play, pause, seek, continuous seek
 * and cue-range control, with property and event notifications. OpenInternal probes the source,
 * creates and loads the player, subscribes to its position events, sets the resolution and total
 * range, then pauses, seeks to the requested position and applies any requested cue range. Player
 * position reports go through OnMediaPositionChanged, which detects crossing the cue end or
 * reaching the total end and then starts end-of-cue handling or OnEnded. PlayInternal,
 * PauseInternal and ContinuouslySeekInternal each set PlaybackState, the Can* flags and
 * ContinuousSeekRate together inside a notification suspension scope. Rates the player cannot play
 * smoothly are emulated by a timer that seeks to a position computed from elapsed wall-clock time.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using OblaRo.Drawing;
using OblaRo.Drawing.Animation;
using OblaRo.Extensions;
using OblaRo.Services;
using OblaRo.Spatial;
using OblaRo.Threading;
using OblaRo.Utils;

namespace OblaRo.Media
{
    [ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(IAudioVisualMedia))]
    public abstract class AudioVisualMedia : MediaBase<IAudioVisualFile, IAudioVisualParameters, IAudioVisualInfo, AudioVisualInfo>,
        IAudioVisualMedia
    {
        private PlaybackState _playbackState = PlaybackState.NotInitialized;
        private bool _isPlaying;
        private bool _canPlay;
        private bool _canPause;
        private bool _canSeekForward;
        private bool _canSeekBackward;
        private TimeRange _totalRange;
        /// <summary>
        /// While set, this overrides _position in Position. Seek sets it to the target, and
        /// OnMediaPositionChanged pins it to the cue end or total end when either is hit. Play,
        /// Seek and ContinuouslySeek clear it.
        /// </summary>
        private TimeSpan? _forcedPosition;
        private TimeSpan _position;
        private bool _isPositionRestrictedToCueRange;
        private TimeRange _cueRange;
        /// <summary>
        /// The wall-clock time and position captured when ContinuousSeekRate gets a value.
        /// ContinuouslySeekByInterval measures its target from this origin, so each new rate
        /// restarts the origin.
        /// </summary>
        private DateTime? _continuousSeekBegin;
        private TimeSpan? _continuousSeekBeginPosition;
        /// <summary>
        /// Created lazily by ContinuouslySeekInternal. It is disposed and nulled by PauseInternal
        /// and CloseInternal, so at most one timer drives emulated seeking.
        /// </summary>
        private Timer _continuousSeekIntervalTimer;
        private float? _continuousSeekRate;

        public AudioVisualMedia(IAudioVisualParameters parameters, ICommandManager commandManager, IMediaContext mediaContext)
            : base(parameters, mediaContext)
        {
            CommandManager = commandManager;
        }

        public event EventHandler<ChangeEventArgs<TimeRange>> CueRangeChanged;
        public event EventHandler<ChangeEventArgs<TimeSpan>> PositionChanged;
        public event EventHandler<ChangeEventArgs<PlaybackState>> PlaybackStateChanged;
        public event EventHandler EndCueRange;

        protected IAudioVisualPlayer Player { get; private set; }
        protected ICommandManager CommandManager { get; }

        protected virtual Range SmoothPlaybackRateRange
        {
            get { return Player?.SupportedPlaybackRates ?? Range.Empty; }
        }

        protected virtual float PlaybackRate
        {
            get { return Player?.PlaybackRate ?? 1; }
        }

        public PlaybackState PlaybackState
        {
            get { return _playbackState; }
            private set
            {
                PlaybackState previous;
                // PreviousPlaybackState is stored before any notification, so PlaybackStateChanged
                // handlers and IsPaused listeners already see the old value.
                if (!Notifier.SetProperty(ref _playbackState, value, out previous))
                    return;

                PreviousPlaybackState = previous;
                OnPropertyChanged(nameof(IsPaused));
                OnPropertyChanged(nameof(PreviousPlaybackState));
                Notifier.RaiseEvent(PlaybackStateChanged, new ChangeEventArgs<PlaybackState>(value, previous));
                OnPropertyChanged(nameof(PlaybackState));
            }
        }

        public PlaybackState PreviousPlaybackState { get; private set; }

        public TimeSpan Position => _forcedPosition ?? _position;
        public TimeRange TotalRange
        {
            get { return _totalRange; }
            protected set
            {
                TimeRange previous;
                // An unchanged range returns early, so the cue range is only re-derived when the
                // total range actually changes.
                if (!Notifier.SetProperty(ref _totalRange, value, out previous))
                    return;

                var range = CueRange;
                var cueBegin = range.Begin;
                var cueEnd = range.End;

                if (cueBegin > value.Begin)
                    cueBegin = value.Begin;
                // A cue end of zero is treated as unset and replaced by the new total end. For
                // example, an empty cue range of 0–0 becomes 0–90s when the total range becomes
                // 0–90s.
                if (cueEnd == TimeSpan.Zero || cueEnd > value.End)
                    cueEnd = value.End;

                // Assigning through the CueRange property, not the field, runs its seek and
                // CueRangeChanged side effects.
                CueRange = new TimeRange(cueBegin, cueEnd);
                OnPropertyChanged(nameof(TotalRange));
            }
        }

        public bool IsAtBegin
        {
            // Both edge checks require IsPaused, so a playing or continuously seeking media never
            // reports being at an edge.
            get { return IsPaused && Position <= TotalRange.Begin; }
        }
        public bool IsAtEnd
        {
            get { return IsPaused && Position >= TotalRange.End; }
        }

        public bool IsPlaying
        {
            get { return _isPlaying; }
            private set
            {
                // The field is also written directly by PlayInternal, PauseInternal and
                // ContinuouslySeekInternal, which raise these notifications themselves. This
                // setter is therefore not the only path.
                if (!Notifier.SetProperty(ref _isPlaying, value))
                    return;

                OnPropertyChanged(nameof(IsPaused));
                OnPropertyChanged(nameof(IsPlaying));
            }
        }
        public bool IsPaused
        {
            get { return !IsPlaying && !IsContinuouslySeeking; }
        }

        public bool IsSeekingForward
        {
            get
            {
                var continuousSeekRate = ContinuousSeekRate;
                // A rate of exactly 1 is ordinary playback, not seeking. For example, a continuous
                // rate of 4 or a playback rate of 2 reports true, while 1 reports false. The
                // continuous rate, when set, is checked first.
                if (continuousSeekRate.HasValue && continuousSeekRate > 0 && continuousSeekRate != 1)
                    return true;

                var playbackRate = PlaybackRate;
                return (playbackRate > 0 && playbackRate != 1);
            }
        }
        public bool IsSeekingBackward
        {
            get
            {
                var continuousSeekRate = ContinuousSeekRate;
                if (continuousSeekRate.HasValue && continuousSeekRate < 0)
                    return true;

                var playbackRate = PlaybackRate;
                return playbackRate < 0;
            }
        }

        public float Speed
        {
            // During emulated seeking the continuous rate is the effective speed; otherwise the
            // player's rate is used, or 1 when there is no player.
            get { return ContinuousSeekRate ?? PlaybackRate; }
        }

        public bool IsContinuouslySeeking
        {
            // A null rate counts as zero, so both null and a near-zero rate mean "not seeking".
            get { return !_continuousSeekRate.GetValueOrDefault().IsEquivalentToZero(); }
        }
        public float? ContinuousSeekRate
        {
            get { return _continuousSeekRate; }
            private set
            {
                using (TimedLocker.Lock(SyncLock, true))
                {
                    float? previous;
                    if (!Notifier.SetProperty(ref _continuousSeekRate, value, out previous))
                        return;

                    // Setting any non-null rate, including switching from one rate to another,
                    // restarts the seek origin at the current Position and time.
                    if (value.HasValue)
                    {
                        _continuousSeekBeginPosition = Position;
                        _continuousSeekBegin = DateTime.Now;
                    }
                    else
                    {
                        _continuousSeekBeginPosition = null;
                        _continuousSeekBegin = null;
                    }
                    OnPropertyChanged("ContinuousSeekRate");
                }
            }
        }

        public bool CanPlay
        {
            get { return _canPlay; }
            private set
            {
                using (TimedLocker.Lock(SyncLock, true))
                {
                    Notifier.SetProperty(ref _canPlay, value);
                }
            }
        }
        public bool CanPause
        {
            get { return _canPause; }
            private set
            {
                using (TimedLocker.Lock(SyncLock, true))
                {
                    Notifier.SetProperty(ref _canPause, value);
                }
            }
        }
        public bool CanSeekForward
        {
            get { return _canSeekForward; }
            private set
            {
                using (TimedLocker.Lock(SyncLock, true))
                {
                    Notifier.SetProperty(ref _canSeekForward, value);
                }
            }
        }
        public bool CanSeekBackward
        {
            get { return _canSeekBackward; }
            private set
            {
                using (TimedLocker.Lock(SyncLock, true))
                {
                    Notifier.SetProperty(ref _canSeekBackward, value);
                }
            }
        }

        public TimeRange CueRange
        {
            get { return _cueRange; }
            set
            {
                TimeRange previous;
                if (!Notifier.SetProperty(ref _cueRange, value, out previous))
                    return;

                // Runs without being awaited. Because the async method runs synchronously up to
                // its first await, SeekToOblaRoEnd and SeekToOnPause are already cleared when this
                // setter returns. Faults are passed to HandleFaulted instead of being thrown here.
                OblaRoRangeChanged(value, previous).HandleFaulted(Feature.Tasks_BackgroundOperation);
                OnPropertyChanged(nameof(CueRange));
            }
        }
        public bool IsPositionRestrictedToCueRange
        {
            get { return _isPositionRestrictedToCueRange; }
            set
            {
                Notifier.SetProperty(ref _isPositionRestrictedToCueRange, value);
            }
        }

        public bool IsEmpty => TotalRange.IsEmpty;
        public bool HasClock => true;

        public TimeSpan MediaOffset { get; private set; }

        /// <summary>
        /// The position OblaRoEnd seeks to instead of the cue end. Set by Play(begin, end, ...) and
        /// cleared whenever the cue range changes.
        /// </summary>
        public TimeSpan? SeekToOblaRoEnd { get; private set; }
        /// <summary>
        /// Applied by PauseInternal after the player pauses. OblaRoEnd clears it when an explicit
        /// end target exists, so the pause does not seek elsewhere first.
        /// </summary>
        public TimeSpan? SeekToOnPause { get; private set; }
        /// <summary>
        /// Consumed once by PauseInternal: it is nulled before being applied as the cue range.
        /// </summary>
        public TimeRange? SetCueRangeOnPause { get; private set; }

        protected override async Task OpenInternal(IExecutionStatus status)
        {
            var path = Parameters.Source.Path;

            try
            {
                using (TimedLocker.Lock(SyncLock, false))
                {
                    status.ThrowIfCancellationRequested();
                    // Opening is only valid from NotInitialized; the state moves to Initializing
                    // under the lock before any slow work starts.
                    Guard.AreEqual(PlaybackState, PlaybackState.NotInitialized, nameof(PlaybackState));
                    PlaybackState = PlaybackState.Initializing;
                }

                var dispatcher = Parameters.PlayerDispatcher ?? MediaContext.OblaRoContext.MainThreadDispatcher;
                var mediaInfo = MediaContext.AudioVisualProbe.GetMediaInfo(path, status.CancellationToken);

                mediaInfo.CopyTo(InfoInternal);
                Player = MediaContext.MediaProvider.GetAudioVisualPlayer(mediaInfo, dispatcher);
                IsPositionRestrictedToCueRange = Parameters.IsPositionRestrictedToCueRange;

                var position = Parameters.Position;
                await Player.Load(mediaInfo, position, status.CancellationToken);

                // Uses the probed video stream's start time when there is one, otherwise the
                // player's own offset.
                MediaOffset = mediaInfo?.VideoStream?.StartTime ?? Player.MediaOffset;
                Player.PositionChanged += HandlePlayerPositionChanged;

                status.ThrowIfCancellationRequested();
                // The state is re-checked after the awaited load and again under the lock, because
                // it can leave Initializing meanwhile, for example when CloseInternal resets it to
                // NotInitialized. In that case opening stops quietly.
                if (!PlaybackState.IsEquivalent(Drawing.Animation.PlaybackState.Initializing))
                    return;

                using (BeginNotifySuspensionScope())
                {
                    status.ThrowIfCancellationRequested();

                    using (TimedLocker.Lock(SyncLock, false))
                    {
                        if (!PlaybackState.IsEquivalent(Drawing.Animation.PlaybackState.Initializing))
                            return;

                        Resolution = Player.Size;
                        TotalRange = new TimeRange(TimeSpan.Zero, Player.Duration);
                    }

                    // Pauses with backward seeking disabled. Seek then recomputes the seek flags
                    // from the actual target position.
                    await PauseInternal(canPlay: true, canSeekForward: true, canSeekBackward: false);

                    position = Player.Position;
                    var cueRange = TimeRange.Empty;
                    position = Parameters.Position;

                    if (!Parameters.CueRange.IsEmpty)
                        cueRange = Parameters.CueRange;

                    // The seek runs before the cue range is applied. The Paused state recorded
                    // afterwards carries both the position and the cue range, or null for an empty
                    // one.
                    await Seek(position);
                    if (!cueRange.IsEmpty)
                        CueRange = cueRange;

                    using (TimedLocker.Lock(SyncLock, false))
                    {
                        PlaybackState = PlaybackState.Paused(position,
                            cueRange.IsEmpty ?
                                (TimeRange?) null :
                                cueRange);
                    }
                    // Raised with TimeSpan.Zero as the previous value, because no position was
                    // reported before opening.
                    PositionChanged?.Invoke(this, new ChangeEventArgs<TimeSpan>(position, TimeSpan.Zero));
                }
            }
            catch (OperationCanceledException)
            {
                // On cancellation the state returns to NotInitialized, so OpenInternal's guard
                // passes on a later open. Any other failure goes through OnFailed, which moves to
                // Error. Both paths rethrow.
                using (TimedLocker.Lock(SyncLock, false))
                {
                    PlaybackState = PlaybackState.NotInitialized;
                }
                throw;
            }
            catch (Exception ex)
            {
                OnFailed(ex);
                throw;
            }
        }
        public abstract IAudioVisualMedia Clone(bool deepCopy = false);
        object ICanClone.Clone(bool deepCopy)
        {
            return Clone(deepCopy);
        }

        protected override void CloseInternal()
        {
            using (TimedLocker.Lock(SyncLock, false))
            {
                var player = Player;
                if (player != null)
                {
                    // The handler is detached before disposal, so a late position report from the
                    // old player cannot reach OnMediaPositionChanged.
                    player.PositionChanged -= HandlePlayerPositionChanged;
                    player.Dispose();
                }
                if (_continuousSeekIntervalTimer != null)
                {
                    _continuousSeekIntervalTimer.Dispose();
                    _continuousSeekIntervalTimer = null;
                }
                // Clearing the rate also clears the continuous-seek origin fields, and the timer
                // above is already gone, so no emulated seek runs after close.
                ContinuousSeekRate = null;
                PlaybackState = PlaybackState.NotInitialized;
            }
        }
        protected void OnEnded()
        {
            if (!IsLoaded)
                return;
            // At the natural end only backward seeking stays enabled; CanPlay is false until a
            // seek moves away from the end. The pause is not awaited.
            PauseInternal(canPlay: false, canSeekForward: false, canSeekBackward: true).HandleFaulted(Feature.Tasks_BackgroundOperation);
        }
        protected void OnFailed(Exception ex)
        {
            var aggEx = ex as AggregateException;
            // An AggregateException with exactly one inner exception is unwrapped, so the log
            // shows the real cause.
            if (aggEx?.InnerExceptions.Count == 1)
                ex = aggEx.InnerExceptions[0];

            Log.Info(string.Format("Failed to load audiovisual: {0}' ({1})", ex, this), Feature.Media_Lifecycle);
            // Passing a player that may still be null is allowed here: PauseInternal skips the
            // player and still sets the Error state and clears the flags.
            PauseInternal(canPlay: false, canSeekForward: false, canSeekBackward: false, newStateIfNotPaused: PlaybackState.Error).HandleFaulted(Feature.Tasks_BackgroundOperation);
        }
        protected async Task OblaRoEnd()
        {
            // Uses the explicit end target when Play supplied one, otherwise the cue end. Because
            // SeekToOnPause is dropped in that case, Pause does not seek to it before this seek.
            var eventSeek = SeekToOblaRoEnd ?? CueRange.End;
            if (SeekToOblaRoEnd != null)
            {
                SeekToOnPause = null;
            }
            await Pause();
            await Seek(eventSeek);

            await Notifier.RaiseEvent(EndCueRange);
        }
        protected virtual void OnMediaPositionChanged(TimeSpan mediaPosition)
        {
            var previous = _position;
            // Positions are compared in whole milliseconds, clamped to 0..duration. For example,
            // with duration 10000 ms, a report of 10003 ms becomes 10000, so isAtEnd is true; if
            // the previous position was 9980 ms, hitEnded is true as well.
            var previousRounded = (int)previous.TotalMilliseconds;
            var durationRounded = (int)TotalRange.Duration.TotalMilliseconds;
            var mediaPositionRoundded = Math.Max(0, Math.Min((int)mediaPosition.TotalMilliseconds, durationRounded));

            var wasAtBegin = previousRounded == 0;
            var wasAtEnd = previousRounded == durationRounded;
            var isAtBegin = mediaPositionRoundded == 0;
            var isAtEnd = mediaPositionRoundded == durationRounded;
            var hitEnded = !wasAtEnd && isAtEnd;
            var changed = mediaPositionRoundded != previousRounded;
            var cueEnd = CueRange.End;
            var isPlaying = IsPlaying;
            var wasBeforeCueEnd = previous < cueEnd;
            var isBeyondCueEnd = mediaPosition >= cueEnd;
            // Crossing the cue end uses the unrounded values and counts only while playing.
            // Seeking past the cue end while paused does not trigger end-of-cue handling.
            var hitCueEnd = isPlaying && wasBeforeCueEnd && isBeyondCueEnd;

            // A report within the same millisecond as the previous one changes nothing and raises
            // nothing.
            if (!changed)
                return;

            if (hitCueEnd)
            {
                mediaPosition = CueRange.End;
                // Pinning _forcedPosition keeps Position exactly at the cue end or total end even
                // if the player reports a slightly later position before the pause lands.
                _forcedPosition = mediaPosition;
            }
            else if (hitEnded)
            {
                mediaPosition = TotalRange.End;
                _forcedPosition = mediaPosition;
            }

            // The stored position is the unrestricted player position. Only the value reported
            // through PositionChanged is clamped into the cue range.
            _position = mediaPosition;
            if (IsPositionRestrictedToCueRange)
            {
                mediaPosition = mediaPosition.Constrain(CueRange);
            }

            PositionChanged?.Invoke(this, new ChangeEventArgs<TimeSpan>(mediaPosition, previous));

            // IsAtBegin and IsAtEnd are only re-announced when the old or new position touches an
            // edge, which avoids notifications on every tick.
            if (wasAtBegin || wasAtEnd || isAtBegin || isAtEnd)
            {
                OnPropertyChanged(nameof(IsAtBegin));
                OnPropertyChanged(nameof(IsAtEnd));
            }

            CanPlay = !IsContinuouslySeeking;
            CanSeekForward = !isAtEnd;
            CanSeekBackward = !isAtBegin;
            
            // The end handlers run last, after the flags reflect the new position. Neither is
            // awaited.
            if (hitCueEnd)
                OblaRoEnd().HandleFaulted(Feature.Tasks_BackgroundOperation);

            if (hitEnded)
                OnEnded();
        }

        async Task<bool> PlayInternal(float playbackRate)
        {
            // An unsupported rate falls back to 1 on the player, but the Playing state still
            // records the requested rate.
            if (Player.SupportedPlaybackRates.Contains(playbackRate))
                Player.PlaybackRate = playbackRate;
            else
                Player.PlaybackRate = 1;

            if (!await Player.Play())
                return false;

            // The suspension scope batches notifications. _isPlaying is written directly, so
            // IsPlaying and the derived properties are announced by hand below.
            using (BeginNotifySuspensionScopeLocked())
            {
                PlaybackState = PlaybackState.Playing(playbackRate);
                _isPlaying = true;
                CanPlay = false;
                CanPause = true;
                CanSeekForward = true;
                CanSeekBackward = true;
                ContinuousSeekRate = null;

                OnPropertyChanged(nameof(IsPlaying));
                OnPropertyChanged(nameof(IsPaused));
                OnPropertyChanged(nameof(IsSeekingForward));
                OnPropertyChanged(nameof(IsSeekingBackward));
                OnPropertyChanged(nameof(Speed));
            }

            return true;
        }
        async Task<bool> PauseInternal(bool canPlay, bool canSeekForward, bool canSeekBackward, PlaybackState? newStateIfNotPaused = null)
        {
            var player = Player;
            // Works without a player, which OnFailed relies on. The rate is reset to 1 before
            // pausing, so emulated or fast playback does not carry over.
            if (player != null)
            {
                player.PlaybackRate = 1;

                // If the player refuses to pause, no state or flags change and the caller gets
                // false.
                if (!await player.Pause())
                    return false;
            }

            var pauseSeek = SeekToOnPause;
            // The pending pause target is applied before the Paused state is set, so listeners see
            // the state after the position has moved.
            if (pauseSeek != null)
                await Seek(pauseSeek.Value);

            using (BeginNotifySuspensionScopeLocked())
            {
                var setRange = SetCueRangeOnPause;
                if (setRange != null)
                {
                    SetCueRangeOnPause = null;
                    CueRange = setRange.Value;
                }

                PlaybackState = newStateIfNotPaused ?? PlaybackState.Paused();
                _isPlaying = false;
                CanPlay = canPlay;
                CanPause = false;
                CanSeekForward = canSeekForward;
                CanSeekBackward = canSeekBackward;
                ContinuousSeekRate = null;

                OnPropertyChanged(nameof(IsPlaying));
                OnPropertyChanged(nameof(IsPaused));
                OnPropertyChanged(nameof(IsSeekingForward));
                OnPropertyChanged(nameof(IsSeekingBackward));
                OnPropertyChanged(nameof(Speed));

                // Stopping the timer here ends emulated seeking on every path that pauses,
                // including OnEnded, OnFailed and edge hits from the timer itself.
                if (_continuousSeekIntervalTimer != null)
                {
                    _continuousSeekIntervalTimer.Dispose();
                    _continuousSeekIntervalTimer = null;
                }
            }

            return true;
        }

        public async Task<bool> Play(TimeSpan begin, TimeSpan end, TimeSpan? seekToWhenPaused = null, TimeSpan? seekToWhenEnded = null, TimeRange? setCueRangeOnPause = null)
        {
            using (BeginNotifySuspensionScope())
            {
                _forcedPosition = null;

                // The cue range is set before the seek targets because the CueRange setter clears
                // SeekToOblaRoEnd and SeekToOnPause. Assigning the targets first would wipe them.
                CueRange = new TimeRange(begin, end);
                SeekToOblaRoEnd = seekToWhenEnded;
                SeekToOnPause = seekToWhenPaused;
                SetCueRangeOnPause = setCueRangeOnPause;
                await Seek(begin);
            }
            return await Play();
        }
        public async Task<bool> Play()
        {
            // Calling Play while already playing only releases a pinned position and reports
            // success.
            if (IsPlaying)
            {
                _forcedPosition = null;
                return true;
            }

            // Play is refused unless the state is paused and CanPlay is set. It is also refused at
            // the total end, or at the cue end while the position is restricted to the cue range.
            if (!CanPlay || !PlaybackState.IsPaused || (IsPositionRestrictedToCueRange && Position.IsEquivalent(CueRange.End)) || Position.IsEquivalent(TotalRange.End))
                return false;

            _forcedPosition = null;
            return await PlayInternal(1);
        }
        public async Task<bool> Pause()
        {
            if (IsPaused)
                return true;

            // Play stays disabled after a pause that lands exactly on the cue end.
            var canPlay = !Position.IsEquivalent(CueRange.End);
            var playing = CanPause && PlaybackState.IsRunning;
            var canSeekForward = !IsAtEnd && CanSeekForward && PlaybackState.IsInitialized;
            var canSeekBackward = !IsAtBegin && CanSeekBackward && PlaybackState.IsInitialized;

            // Only a running state with CanPause set can be paused; an uninitialized or errored
            // media returns false.
            if (!playing)
                return false;

            return await PauseInternal(canPlay, canSeekForward, canSeekBackward);
        }

        public async Task<bool> Seek(TimeSpan offset, TimelineSeekOrigin origin = TimelineSeekOrigin.Begin)
        {
            var range = TotalRange;

            using (TimedLocker.Lock(SyncLock, true))
            {
                _forcedPosition = null;

                // Seeking before initialization fails, but only after any pinned position has been
                // released.
                if (!PlaybackState.IsInitialized)
                    return false;
            }

            var position = offset;

            switch (origin)
            {
                case TimelineSeekOrigin.Current:
                    // Offsets are relative to the chosen origin. For example, origin Current at 5s
                    // with an offset of -10s gives -5s, which the clamp below turns into the total
                    // begin.
                    position = Position + offset;
                    break;
                case TimelineSeekOrigin.CueBegin:
                    position = CueRange.Begin + offset;
                    break;
                case TimelineSeekOrigin.CueEnd:
                    position = CueRange.End + offset;
                    break;
                case TimelineSeekOrigin.End:
                    position = TotalRange.End + offset;
                    break;
            }

            position = position.Constrain(range.Begin, range.End);
            if (IsPositionRestrictedToCueRange)
            {
                position = position.Constrain(CueRange);
            }

            // Position reports the target immediately, before the player confirms, so the UI does
            // not jump back while the seek is pending.
            _forcedPosition = position;

            var player = Player;
            if (player == null)
                return false;

            if (!await player.Seek(position))
                return false;

            // A second seek 1 ms past the target follows the first; its result is ignored.
            await player.Seek(position + TimeSpan.FromSeconds(0.001));

            // While paused, the play and seek flags are derived from the target. While playing,
            // the pin is released so player reports drive Position again.
            if (!IsPlaying)
            {
                var isBegin = position <= range.Begin;
                var isEnd = position >= range.End;

                CanPlay = IsLoaded && !IsContinuouslySeeking;
                CanSeekForward = !isEnd && PlaybackState.IsInitialized;
                CanSeekBackward = !isBegin && PlaybackState.IsInitialized;
            }
            else
            {
                _forcedPosition = null;
            }

            return true;
        }

        async Task<bool> ContinuouslySeekInternal(float rate)
        {
            // The player is paused at rate 1; movement during emulated seeking comes only from the
            // timer's seeks.
            Player.PlaybackRate = 1;

            if (!await Player.Pause())
                return false;

            using (BeginNotifySuspensionScopeLocked())
            {
                PlaybackState = PlaybackState.ContinuouslySeeking(rate);
                _isPlaying = false;
                CanPlay = false;
                CanPause = true;
                CanSeekForward = true;
                CanSeekBackward = true;
                ContinuousSeekRate = rate;

                OnPropertyChanged(nameof(IsPlaying));
                OnPropertyChanged(nameof(IsPaused));
                OnPropertyChanged(nameof(IsSeekingForward));
                OnPropertyChanged(nameof(IsSeekingBackward));
                OnPropertyChanged(nameof(Speed));

                if (_continuousSeekIntervalTimer == null)
                {
                    var interval = MediaContext.OblaRoContext.AppSettings.AudioVisualSettings.ContinuousSeekInterval;
                    // A zero due time makes the first seek fire at once; later ticks follow the
                    // configured interval. An existing timer is reused, and it reads the new rate
                    // from the fields.
                    _continuousSeekIntervalTimer = new Timer(ContinuouslySeekByInterval, this, TimeSpan.Zero, interval);
                }
            }

            return true;
        }
        void ContinuouslySeekByInterval(object state)
        {
            // Runs on a timer thread and reads the fields once without the lock. If any field was
            // cleared by a pause meanwhile, the tick does nothing.
            var beginTime = _continuousSeekBegin;
            var beginPos = _continuousSeekBeginPosition;
            var rate = _continuousSeekRate;

            if (!beginPos.HasValue || !beginTime.HasValue || !rate.HasValue)
                return;

            // The target is the origin position plus elapsed time scaled by the rate. For example,
            // starting at 10s with rate -4, after 1.5s the target is 10 + (-6) = 4s.
            var elapsed = (DateTime.Now - beginTime.Value).Multiply(rate.Value);
            var pos = beginPos.Value + elapsed;
            var range = TotalRange;
            var isBegin = pos <= range.Begin;
            var isEnd = pos >= range.End;

            var seek = Seek(pos);
            // Reaching an edge pauses after the seek. At the begin, play and forward seeking are
            // enabled; at the end, only backward seeking is.
            if (isBegin || isEnd)
            {
                seek.ContinueWith(t =>
                {
                    PauseInternal(canPlay: isBegin, canSeekForward: isBegin, canSeekBackward: !isBegin).HandleFaulted(Feature.Tasks_BackgroundOperation);
                });
            }
        }
        
        public bool ResetCueRange()
        {
            var cueRange = CueRange;
            var totalRange = TotalRange;

            // Returns false when the cue range already spans the whole media, so no change event
            // is raised.
            if ((cueRange.Begin == totalRange.Begin) && (cueRange.End == totalRange.End))
                return false;

            CueRange = totalRange;
            return true;
        }
        async Task OblaRoRangeChanged(TimeRange value, TimeRange previous)
        {
            // Any pending end or pause targets belong to the old cue range and are dropped.
            SeekToOblaRoEnd = null;
            SeekToOnPause = null;

            // A position before the new range snaps to its begin. Past its end, a playing media
            // runs the full end-of-cue handling, while a paused one just seeks to the end.
            if (IsPositionRestrictedToCueRange)
            {
                if (Position < value.Begin)
                    await Seek(value.Begin);

                if (Position > value.End)
                {
                    if (IsPlaying)
                        await OblaRoEnd();
                    else
                        await Seek(value.End);
                }
            }

            var args = new ChangeEventArgs<TimeRange>(value, previous);
            Notifier.RaiseEvent(CueRangeChanged, args).HandleFaulted(Feature.Tasks_BackgroundOperation);
        }

        public async Task<bool> SetPlaybackState(PlaybackState newState)
        {
            if (PlaybackState.IsEquivalent(newState))
                return true;

            if (!await SetPlaybackStateInternal(newState))
            {
                // After a failed first attempt it retries up to three times, waiting 50, 100 and
                // 150 ms, so it waits about 300 ms in total before giving up.
                int wait = 50;
                for (int i = 1; i <= 3; i++)
                {
                    await Task.Delay(wait * i);
                    if (await SetPlaybackStateInternal(newState))
                        return true;
                }
                return false;
            }
            return true;
        }
        async Task<bool> SetPlaybackStateInternal(PlaybackState newState)
        {
            // Order matters: the position and cue range are restored first, so Play's end checks
            // and the pause flags use them.
            if (newState.LastKnownPosition.HasValue)
            {
                await Seek(newState.LastKnownPosition.Value);
            }

            if (newState.CueRange.HasValue)
            {
                CueRange = newState.CueRange.Value;
            }

            if (newState.IsRunning)
            {
                // Any running speed other than 1 is treated as seeking, which ContinuouslySeek may
                // still satisfy with real playback at that rate.
                if (newState.Speed != 1)
                    return await ContinuouslySeek(newState.Speed);
                else
                    return await Play();
            }
            else
            {
                return await Pause();
            }
        }

        public async Task<bool> ContinuouslySeek(float rate)
        {
            _forcedPosition = null;

            // A rate of zero is a request to stop seeking and maps to a pause.
            if (rate.IsEquivalentToZero())
            {
                return await Pause();
            }

            var canSeekForward = !IsAtEnd && CanSeekForward && PlaybackState.IsInitialized;
            var canSeekBackward = !IsAtBegin && CanSeekBackward && PlaybackState.IsInitialized;

            // A rate inside the player's smooth range is played natively, with no timer, but only
            // while forward seeking is possible.
            if (canSeekForward && SmoothPlaybackRateRange.Contains(rate))
            {
                return await PlayInternal(rate);
            }

            // Emulated seeking is refused in a direction that is blocked, for example a positive
            // rate while already at the end.
            if ((rate > 0 && !canSeekForward) || (rate < 0 && !canSeekBackward))
                return false;

            return await ContinuouslySeekInternal(rate);
        }

        void HandlePlayerPositionChanged(object sender, ChangeEventArgs<TimeSpan> e)
        {
            // Reports from any player other than the current one are ignored.
            if (sender == Player)
                OnMediaPositionChanged(e.Value);
        }
    }
}
