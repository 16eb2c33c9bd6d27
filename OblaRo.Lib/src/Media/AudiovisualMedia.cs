/*
 * Wraps an audiovisual player in a state machine with three modes (playing, paused and
 * continuously seeking), and tracks a playback position, a total range and a narrower cue range
 * that can confine seeking and stop playback at its end. OpenInternal probes the source, obtains
 * and loads the player, subscribes to its position events, sets the total range and leaves the
 * media paused at the requested position; CloseInternal unsubscribes and disposes it. Play, Pause,
 * Seek and ContinuouslySeek check the capability flags and playback state, then go through
 * PlayInternal, PauseInternal or ContinuouslySeekInternal, which drive the player and rewrite the
 * flags together. Player position reports flow into OnMediaPositionChanged, which detects reaching
 * the cue end or the media end and then pauses and raises EndCueRange. A forced position overrides
 * the reported one from a seek until play, a further seek or a position snap replaces it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OblaRo.Drawing;
using OblaRo.Drawing.Animation;
using OblaRo.Extensions;
using OblaRo.Spatial;
using OblaRo.Threading;
using OblaRo.Utils;
using OblaRo.Commands;
using ICommandManager = OblaRo.Services.ICommandManager;
using IPlaybackState = OblaRo.Graphics.Animation.IPlaybackState;
using TimelineSeekOrigin = OblaRo.Graphics.Animation.TimelineSeekOrigin;

namespace OblaRo.Media
{
    /// <summary>
    /// An <see cref="IAudiovisualMedia"/> plays video with the possibility for alternate playback rates (e.g. fast-forward).
    /// </summary>
    [ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(IAudiovisualMedia))]
    public abstract class AudiovisualMedia : MediaBase<IAudiovisualFile, IAudiovisualParameters, IAudiovisualInfo, AudiovisualInfo>,
        IAudiovisualMedia
    {
        #region Fields

        /// <summary>
        /// True only after a successful PlayInternal and until the next PauseInternal or
        /// ContinuouslySeekInternal; continuous seeking keeps it false.
        /// </summary>
        private bool _isPlaying;

        /// <summary>
        /// Backing fields for the Can* properties. The internal play, pause and seek-mode methods
        /// overwrite all four together, and Seek and OnMediaPositionChanged recompute them from the
        /// new position.
        /// </summary>
        private bool _canPlay;
        private bool _canPause;
        private bool _canSeekForward;
        private bool _canSeekBackward;
        /// <summary>
        /// Spans from zero to the player's duration once OpenInternal has run; its setter also
        /// clamps the cue range.
        /// </summary>
        private TimeRange _totalRange;
        /// <summary>
        /// When set, Position returns this instead of the player-reported _position. Seek sets it
        /// to the clamped target so Position shows the target at once, and OnMediaPositionChanged
        /// sets it when snapping to an end.
        /// </summary>
        private TimeSpan? _forcedPosition;
        private TimeSpan _position;
        private bool _isPositionRestrictedToCueRange;
        private TimeRange _cueRange;
        /// <summary>
        /// Wall-clock time and position recorded by the ContinuousSeekRate setter when a rate is
        /// assigned; ContinuouslySeekByInterval extrapolates from this pair.
        /// </summary>
        private DateTime? _continuousSeekBegin;
        private TimeSpan? _continuousSeekBeginPosition;
        private Timer _continuousSeekIntervalTimer;
        /// <summary>
        /// Null when not continuously seeking; IsContinuouslySeeking treats null as zero.
        /// </summary>
        private float? _continuousSeekRate;

        /// <summary>
        /// Must still be this exact NotInitialized instance when OpenInternal starts, and
        /// CloseInternal and a cancelled open put it back.
        /// </summary>
        private IPlaybackState _playbackState = OblaRo.Drawing.Animation.PlaybackState.NotInitialized;

        #endregion Fields

        #region Events

        public event EventHandler<ValueChangeEventArgs<TimeRange>> CueRangeChanged;

        /// <summary>
        /// Raised from OnMediaPositionChanged with the previous stored position, and once at the
        /// end of OpenInternal with zero as the previous value.
        /// </summary>
        public event EventHandler<ValueChangeEventArgs<TimeSpan>> PositionChanged;

        public event EventHandler<ChangeEventArgs<IPlaybackState>> PlaybackStateChanged;

        /// <summary>
        /// Raised by OblaRoEnd only after the pause and the final seek have been awaited.
        /// </summary>
        public event EventHandler EndCueRange;

        #endregion Events

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="AudiovisualMedia"/> class.
        /// </summary>
        /// <param name="parameters">The parameters for constructing this media instance.</param>
        /// <param name="commandManager">The command manager to handle relevant commands issued by this media instance.</param>
        /// <param name="mediaContext">The application media context.</param>
        public AudiovisualMedia(IAudiovisualParameters parameters, ICommandManager commandManager, IMediaContext mediaContext)
            : base(parameters, mediaContext)
        {
            CommandManager = commandManager;
        }

        abstract public IAudiovisualMedia Clone(bool deepCopy=false);

        /// <summary>
        /// The explicit interface member forwards to the typed abstract Clone so both entry points
        /// share one implementation.
        /// </summary>
        object ICanClone.Clone(bool deepCopy)
        {
            return this.Clone(deepCopy);
        }

        #endregion Constructors

        #region Methods

        /// <summary>
        /// The same as calling <see cref="IAudiovisualMedia.Seek"/> then <see cref="IAudiovisualMedia.Play()"/>, but only
        /// triggers an update of the <see cref="IMedia.CueRange"/> after the playback has begun.
        /// </summary>
        /// <param name="begin">The origin to seek to.</param>
        /// <param name="end">The end of the cue range.</param>
        /// <param name="seekToWhenPaused">The position to seek to when playback is paused.</param>
        /// <param name="seekToWhenEnded">The position to seek to when playback reaches the end of the cue.</param>
        /// <param name="setCueRangeOnPause">The cue range to set when playback is paused.</param>
        /// <returns><c>true</c> if the media successfully began playback, otherwise <c>false</c>.</returns>
        public async Task<bool> Play(TimeSpan begin, TimeSpan end, TimeSpan? seekToWhenPaused = null, TimeSpan? seekToWhenEnded = null, TimeRange? setCueRangeOnPause = null)
        {
            using (NotifySuspensionScope scope = BeginNotifySuspensionScope())
            {
                _forcedPosition = null;
                // The cue range has to be assigned before the three targets below. Changing it
                // runs OblaRoRangeChanged, which clears SeekToOblaRoEnd and SeekToOnPause and
                // would wipe values set earlier.
                this.CueRange = new TimeRange(begin, end);
                this.SeekToOblaRoEnd = seekToWhenEnded;
                this.SeekToOnPause = seekToWhenPaused;
                this.SetCueRangeOnPause = setCueRangeOnPause;
                // With IsPositionRestrictedToCueRange set, Seek clamps the position into the cue
                // range that was just assigned.
                await this.Seek(begin, origin: TimelineSeekOrigin.Begin);
            }

            // Starting playback happens after the suspension scope has been disposed, so the cue
            // range and seek changes are settled before Play runs its checks.
            return await Play();
        }

        /// <summary>
        /// Changes the playback state to <see cref="PlaybackState.Playing"/> from any non-disabled state.
        /// </summary>
        /// <returns><c>true</c> if the media successfully began playback, otherwise <c>false</c>.</returns>
        public async Task<bool> Play()
        {
            // When already playing, the call only drops any forced position, so Position follows
            // the player again.
            if (IsPlaying)
            {
                _forcedPosition = null;
                return true;
            }

            // Refuses when playing is disabled, when the state is not paused, or when playback
            // would end at once. Example: total range 0–60s and position 60s gives false. So does
            // a restricted cue range ending at 20s with the position at 20s.
            if (!CanPlay || !PlaybackState.IsPaused || (IsPositionRestrictedToCueRange && Position.IsEquivalent(CueRange.End)) || Position.IsEquivalent(TotalRange.End))
            {
                return false;
            }

            _forcedPosition = null;
            // A plain Play always runs at the normal rate of 1.0.
            return await PlayInternal(1.0f);
        }

        /// <summary>
        /// Changes the playback state to <see cref="PlaybackState.Paused"/> from any non-disabled state.
        /// </summary>
        /// <returns><c>true</c> if the media successfully paused playback, otherwise <c>false</c>.</returns>
        public async Task<bool> Pause()
        {
            // IsPaused is true whenever the media is neither playing nor continuously seeking, so
            // this also covers a media that is not yet open.
            if (IsPaused)
            {
                return true;
            }

            // The flags handed to PauseInternal come from the current position. Pausing exactly at
            // the cue end disables Play there, and forward or backward seeking is offered only
            // away from that edge and once initialized.
            bool canPlay = !Position.IsEquivalent(CueRange.End);
            bool canSeekForward = !IsAtEnd && CanSeekForward && PlaybackState.IsInitialized;
            bool canSeekBackward = !IsAtBegin && CanSeekBackward && PlaybackState.IsInitialized;

            // Pausing needs both the CanPause flag and a running state. PlayInternal and
            // ContinuouslySeekInternal set CanPause, and PauseInternal clears it.
            if (!CanPause || !PlaybackState.IsRunning)
            {
                return false;
            }

            return await PauseInternal(
                canPlay: canPlay,
                canSeekForward: canSeekForward,
                canSeekBackward: canSeekBackward);
        }

        /// <summary>
        /// Changes the playback position to the specified offset from the specified origin.
        /// </summary>
        /// <param name="offset">The offset relative to the specified <paramref name="origin"/>.</param>
        /// <param name="origin">The origin to seek to.</param>
        /// <returns><c>true</c> if the media successfully updated the position, otherwise <c>false</c>.</returns>
        public async Task<bool> Seek(TimeSpan offset, TimelineSeekOrigin origin = TimelineSeekOrigin.Begin)
        {
            // The total range is captured once so that clamping and the begin/end tests below use
            // the same bounds.
            TimeRange clampRange = TotalRange;

            // The forced position is cleared and initialization is checked under the lock. Before
            // OpenInternal has created the player, the seek fails without touching anything else.
            using (TimedLocker.Lock(SyncLock, true))
            {
                _forcedPosition = null;

                if (!PlaybackState.IsInitialized)
                {
                    return false;
                }
            }

            // For TimelineSeekOrigin.Begin the offset is already the absolute position; the other
            // origins add it to a reference point.
            TimeSpan position = offset;

            // Example: with Current at 10s and an offset of -3s the result is 7s; with End, a
            // total range of 0–60s and an offset of -5s it is 55s.
            switch (origin)
            {
                case TimelineSeekOrigin.Current:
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

            // Clamping happens in two stages: first to the total range, then to the cue range when
            // restricted. Example: total 0–60s, restricted cue 10–20s, request 25s → 25s → 20s.
            position = TimeExtensions.Constrain(position, clampRange.Begin, clampRange.End);

            if (IsPositionRestrictedToCueRange)
            {
                position = TimeExtensions.Constrain(position, this.CueRange);
            }

            // Forcing the target before awaiting the player lets Position report it while the
            // player's own position report is still pending.
            _forcedPosition = position;

            var player = Player;

            // Without a player (for example after CloseInternal) the call returns false, and the
            // forced position set above stays in place.
            if (player == null)
            {
                return false;
            }

            // Only the first player seek decides the result; the follow-up seek one millisecond
            // later is not checked.
            if (!await player.Seek(position))
            {
                return false;
            }

            await player.Seek(position + TimeSpan.FromSeconds(0.001));

            // While paused or continuously seeking, the flags follow from the target. Backward
            // seeking is disabled at the total begin and forward seeking at the total end, and
            // Play is disabled during continuous seeking.
            if (!IsPlaying)
            {
                bool isBegin = position <= clampRange.Begin;
                bool isEnd = position >= clampRange.End;

                CanPlay = !IsContinuouslySeeking && PlaybackState.IsInitialized;
                CanSeekForward = !isEnd && PlaybackState.IsInitialized;
                CanSeekBackward = !isBegin && PlaybackState.IsInitialized;
            }
            else
            {
                // While playing, the forced position is dropped so that Position tracks the
                // player's reports again.
                _forcedPosition = null;
            }

            return true;
        }

        /// <summary>
        /// Changes the playback to continuously seek by the specified amount at a regular interval until it is further
        /// modified by a call to another method which changes the playback state (e.g. <see cref="Play()"/> or <see cref="Pause"/>).
        /// </summary>
        /// <param name="rate">The rate of change.</param>
        public async Task<bool> ContinuouslySeek(float rate)
        {
            _forcedPosition = null;

            // A zero rate means stop, which is handled as an ordinary pause.
            if (rate.IsEquivalentToZero())
            {
                return await Pause();
            }

            bool canSeekForward = !IsAtEnd && CanSeekForward && PlaybackState.IsInitialized;
            bool canSeekBackward = !IsAtBegin && CanSeekBackward && PlaybackState.IsInitialized;

            // A rate inside the player's supported range is played natively. This applies only
            // while forward seeking is allowed, whatever the rate's sign. Example: if 2.0 is
            // supported, rate 2.0 goes to PlayInternal(2.0).
            if ((canSeekForward && SmoothPlaybackRateRange.Contains(rate)))
            {
                return await PlayInternal(rate);
            }

            // Seeking toward an edge that is already reached, or whose flag is cleared, is
            // refused.
            if ((rate > 0 && !canSeekForward) || (rate < 0 && !canSeekBackward))
            {
                return false;
            }

            // Any remaining rate is emulated by a timer that seeks repeatedly while the player
            // stays paused.
            return await ContinuouslySeekInternal(rate);
        }

        /// <summary>
        /// Reset the cue range to the total range of the media.
        /// </summary>
        /// <returns><c>true</c> if the media successfully updates the cue range, otherwise <c>false</c>.</returns>
        public bool ResetCueRange()
        {
            TimeRange cueRange = this.CueRange;
            TimeRange totalRange = this.TotalRange;

            // Returns false when the cue range already equals the total range, so no change event
            // is raised.
            if (cueRange.Begin == totalRange.Begin && cueRange.End == totalRange.End)
            {
                return false;
            }

            // Assigning the cue range starts OblaRoRangeChanged, which clears the pending seek
            // targets and raises CueRangeChanged.
            this.CueRange = totalRange;
            return true;
        }

        public async Task<bool> SetPlaybackState(IPlaybackState newState)
        {
            // An equivalent state is treated as success without touching the player.
            if (this.PlaybackState.IsEquivalent(newState))
            {
                return true;
            }

            bool result = await this.SetPlaybackStateInternal(newState);

            if (!result)
            {
                // Failure is retried up to three more times after waits of 50, 100 and 150 ms.
                // That makes four attempts in total, across 300 ms of waiting.
                int wait = 50;

                for (int i = 1; i <= 3; ++i)
                {
                    await Task.Delay(wait * i);

                    result = await this.SetPlaybackStateInternal(newState);

                    if (result)
                    {
                        return true;
                    }
                }

                return false;
            }

            return true;
        }

        private async Task<bool> SetPlaybackStateInternal(IPlaybackState newState)
        {
            // Steps run in order: position, then cue range, then running state. The seek result is
            // ignored, and a later cue range assignment may move the position again when
            // restricted.
            if (newState.LastKnownPosition.HasValue)
            {
                await this.Seek(newState.LastKnownPosition.Value);
            }

            if (newState.CueRange.HasValue)
            {
                this.CueRange = newState.CueRange.Value;
            }

            if (newState.IsRunning)
            {
                // Any speed other than 1.0 goes through ContinuouslySeek, which may still play
                // natively if the player supports that rate.
                if (newState.Speed != 1.0f)
                {
                    return await this.ContinuouslySeek(newState.Speed);
                }
                else
                {
                    return await this.Play();
                }
            }
            else
            {
                return await this.Pause();
            }
        }

        /// <summary>
        /// Opens the audiovisual file specified by <see cref="MediaBase{T}.Parameters"/>.
        /// </summary>
        /// <remarks>For more information, see the Remarks section of <see cref="IMedia.OpenAsync"/>.</remarks>
        /// <param name="status">The execution status to monitor and set.</param>
        protected async override Task OpenInternal(IExecutionStatus status)
        {
            string path = Parameters.Source.Path;

            try
            {
                // Under the lock, the state must still be the NotInitialized instance before it
                // moves to Initializing, so this check is what keeps an open from starting twice.
                using (TimedLocker.Lock(SyncLock, false))
                {
                    status.ThrowIfCancellationRequested();
                    Guard.ReferencesAreEqual(PlaybackState, OblaRo.Drawing.Animation.PlaybackState.NotInitialized, nameof(PlaybackState), "Not Initialized");

                    PlaybackState = OblaRo.Drawing.Animation.PlaybackState.Initializing;
                }

                // The player is bound to the dispatcher given in the parameters, or to the
                // application's main-thread dispatcher when none is given.
                var dispatcher = Parameters.PlayerDispatcher ?? MediaContext.MainThreadDispatcher;
                // The probe result is copied into InfoInternal, and the same info object is passed
                // on to create and load the player.
                var info = MediaContext.AudiovisualProbe.GetMediaInfo(path, status.CancellationToken);
                info.CopyTo(InfoInternal);

                Player = MediaContext.MediaProvider.GetAudiovisualPlayer(info, dispatcher);
                IsPositionRestrictedToCueRange = Parameters.IsPositionRestrictedToCueRange;

                TimeSpan position = Parameters.Position;

                // The player is loaded already positioned at the requested start, and cancellation
                // is passed through to the load.
                await Player.Load(
                    info,
                    position,
                    status.CancellationToken);

                // This subscription is removed again in CloseInternal before the player is
                // disposed.
                Player.PositionChanged += HandlePlayerPositionChanged;

                status.ThrowIfCancellationRequested();

                // The state is checked again, the second time under the lock, because it may have
                // changed while the load was awaited, for example when CloseInternal reset it. In
                // that case opening stops quietly.
                if (PlaybackState.IsEquivalent(OblaRo.Drawing.Animation.PlaybackState.Initializing))
                {
                    using (BeginNotifySuspensionScope())
                    {
                        status.ThrowIfCancellationRequested();

                        using (TimedLocker.Lock(SyncLock, false))
                        {
                            if (!PlaybackState.IsEquivalent(OblaRo.Drawing.Animation.PlaybackState.Initializing))
                            {
                                return;
                            }

                            SizeI size = Player.Size;
                            TimeSpan totalDuration = Player.Duration;

                            Resolution = size;
                            // The TotalRange setter also clamps the cue range. A still-unset cue
                            // range ending at zero becomes the whole total range.
                            TotalRange = new TimeRange(TimeSpan.Zero, totalDuration);
                        }

                        // A freshly opened media starts paused with backward seeking disabled,
                        // since it is treated as being at the start.
                        await PauseInternal(
                            canPlay: true,
                            canSeekForward: true,
                            canSeekBackward: false);

                        // An empty cue range in the parameters means the cue range derived from
                        // TotalRange is kept.
                        TimeRange settedCueRange = TimeRange.Empty;

                        position = Parameters.Position;

                        if (!Parameters.CueRange.IsEmpty)
                        {
                            settedCueRange = Parameters.CueRange;
                        }

                        // The seek runs before the requested cue range is applied. When
                        // restricted, applying the cue range afterwards may move the position
                        // again through OblaRoRangeChanged.
                        await Seek(position, origin: TimelineSeekOrigin.Begin);

                        if (!settedCueRange.IsEmpty)
                        {
                            this.CueRange = settedCueRange;
                        }

                        using (TimedLocker.Lock(SyncLock, false))
                        {
                            // This replaces the generic paused state set by PauseInternal with one
                            // that carries the start position and any requested cue range.
                            this.PlaybackState = OblaRo.Drawing.Animation.PlaybackState.Paused(
                                position,
                                !settedCueRange.IsEmpty ? settedCueRange : (TimeRange?)null);
                        }

                        // Listeners get the start position once, with zero as the previous value.
                        PositionChanged?.Invoke(this, new ValueChangeEventArgs<TimeSpan>(position, TimeSpan.Zero, false));
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Resetting to NotInitialized after cancellation lets a later open pass the guard
                // again; the exception is then rethrown.
                using (TimedLocker.Lock(SyncLock, false))
                {
                    PlaybackState = OblaRo.Drawing.Animation.PlaybackState.NotInitialized;
                }

                throw;
            }
            catch (Exception e)
            {
                // Other failures go through OnFailed, which puts the media into the error state
                // before rethrowing.
                OnFailed(e);
                throw;
            }
        }

        /// <summary>
        /// Closes removes settings from the media on the player.
        /// </summary>
        /// <returns>A task representing the asynchronous operation.</returns>
        protected async override Task CloseInternal()
        {
            var player = Player;

            using (TimedLocker.Lock(SyncLock, false))
            {
                // The player is read again under the lock, so the instance that is unsubscribed
                // and later disposed is the one current when the field is cleared.
                player = Player;

                if (player != null)
                {
                    player.PositionChanged -= HandlePlayerPositionChanged;
                }

                // Clearing the player makes later Seek calls return false, and disposing the timer
                // stops continuous seeking. Clearing the rate also clears its start snapshot.
                Player = null;
                if (_continuousSeekIntervalTimer != null)
                {
                    _continuousSeekIntervalTimer.Dispose();
                    _continuousSeekIntervalTimer = null;
                }
                ContinuousSeekRate = null;
                PlaybackState = OblaRo.Drawing.Animation.PlaybackState.NotInitialized;
            }

            if (player != null)
            {
                // Disposal is awaited outside the lock.
                await player.DisposeAsync();
            }
        }

        /// <summary>
        /// An internal method that should be called when end of media is reached during playback.
        /// </summary>
        protected void OnEnded()
        {
            if (IsLoaded)
            {
                // Reaching the media end leaves only backward seeking enabled. The pause runs
                // without being awaited, and faults are only logged.
                PauseInternal(
                    canPlay: false,
                    canSeekForward: false,
                    canSeekBackward: true).HandleFaulted(LogAspect.Tasks_BackgroundOperation);
            }
        }

        /// <summary>
        /// An internal method that should be called when failed to load media.
        /// </summary>
        protected void OnFailed(Exception ex)
        {
            // A single wrapped exception is unwrapped so the log shows the real cause.
            if (ex is AggregateException ae && ae.InnerExceptions.Count == 1)
            {
                ex = ae.InnerExceptions[0];
            }

            Log.Info("Failed to load audiovisual: " + ex + "' (" + this + ")", LogAspect.Media_Lifecycle);

            // Passing the error state makes PauseInternal store it instead of a plain paused
            // state, with all flags cleared.
            PauseInternal(
                    canPlay: false,
                    canSeekForward: false,
                    canSeekBackward: false,
                    OblaRo.Drawing.Animation.PlaybackState.Error).HandleFaulted(LogAspect.Tasks_BackgroundOperation);
        }

        /// <summary>
        /// An internal method that should be called when end of chapter is reached during playback.
        /// </summary>
        protected async Task OblaRoEnd()
        {
            // The landing position is SeekToOblaRoEnd when set, otherwise the cue end. An explicit
            // target cancels SeekToOnPause so the pause below does not seek somewhere else first.
            TimeSpan newPosition = SeekToOblaRoEnd ?? this.CueRange.End;

            if (SeekToOblaRoEnd != null)
            {
                SeekToOnPause = null;
            }

            // Pause first, so the seek below happens in the paused state and recomputes the flags,
            // and only then raise EndCueRange.
            await Pause();
            await Seek(newPosition, origin: TimelineSeekOrigin.Begin);

            await Notifier.RaiseEvent(EndCueRange);
        }

        /// <summary>
        /// Raises a PropertyChanged event for the <see cref="Position" /> property.
        /// </summary>
        /// <param name="mediaPosition">The media position.</param>
        protected virtual void OnMediaPositionChanged(TimeSpan mediaPosition)
        {
            var lastPosition = _position;

            // Positions are compared in whole milliseconds, truncated, with the new one clamped
            // into [0, total]. Example: total 60000 ms, previous 59990 ms, report 60000.4 ms →
            // 60000 → isEnd true and wasEnd false, so didEnd.
            int lastMilliseconds = (int)lastPosition.TotalMilliseconds;
            int totalMilliseconds = (int)this.TotalRange.Duration.TotalMilliseconds;
            int mediaMilliseconds = Math.Max(0, Math.Min((int)mediaPosition.TotalMilliseconds, totalMilliseconds));

            bool wasBegin = lastMilliseconds == 0;
            bool wasEnd = lastMilliseconds == totalMilliseconds;
            bool isBegin = mediaMilliseconds == 0;
            bool isEnd = mediaMilliseconds == totalMilliseconds;
            bool didEnd = !wasEnd && isEnd;

            // Reports that stay within the same millisecond are dropped before any state changes
            // or events.
            bool didChange = mediaMilliseconds != lastMilliseconds;

            var cueEnd = CueRange.End;
            bool isPlaying = IsPlaying;
            bool wasAtCueEnd = lastPosition >= cueEnd;
            bool isAtCueEnd = mediaPosition >= cueEnd;

            // The cue end counts as hit only while playing and only when crossing it from below.
            // Example: cue end 20s, previous 19.98s, report 20.01s → hit.
            bool didHitCueEnd = isPlaying && !wasAtCueEnd && isAtCueEnd;

            if (!didChange)
            {
                return;
            }

            if (didHitCueEnd)
            {
                // The position snaps to the exact edge and is forced, so Position reads 20s rather
                // than 20.01s until a later play or seek clears it.
                mediaPosition = CueRange.End;
                _forcedPosition = mediaPosition;
            }
            else if (didEnd)
            {
                mediaPosition = TotalRange.End;
                _forcedPosition = mediaPosition;
            }

            // The stored position is the snapped one; only the reported value is further clamped
            // into the cue range when restricted.
            _position = mediaPosition;

            if (IsPositionRestrictedToCueRange)
            {
                mediaPosition = mediaPosition.Constrain(this.CueRange);
            }

            PositionChanged?.Invoke(this, new ValueChangeEventArgs<TimeSpan>(mediaPosition, lastPosition, false));

            // IsAtBegin and IsAtEnd can only change near an edge, so their notifications are
            // limited to those moves.
            if (wasBegin || wasEnd || isBegin || isEnd)
            {
                OnPropertyChanged(nameof(this.IsAtBegin));
                OnPropertyChanged(nameof(this.IsAtEnd));
            }

            CanPlay = !IsContinuouslySeeking;
            CanSeekForward = !isEnd;
            CanSeekBackward = !isBegin;

            // Both cue end and media end run OblaRoEnd. A media end additionally runs OnEnded,
            // which pauses with Play disabled.
            if (didEnd || didHitCueEnd)
            {
                OblaRoEnd().HandleFaulted(LogAspect.Tasks_BackgroundOperation);
            }

            if (didEnd)
            {
                OnEnded();
            }
        }

        /// <summary>
        /// An unsupported rate puts the player at 1.0 while the state still records the requested
        /// rate. Without a player only the state and flags change.
        /// </summary>
        private async Task<bool> PlayInternal(float playbackRate)
        {
            var player = Player;

            if (player != null)
            {
                if (player.SupportedPlaybackRates.Contains(playbackRate))
                {
                    player.PlaybackRate = playbackRate;
                }
                else
                {
                    player.PlaybackRate = 1.0f;
                }

                if (!await player.Play())
                {
                    return false;
                }
            }

            using (BeginNotifySuspensionScopeLocked())
            {
                PlaybackState = OblaRo.Drawing.Animation.PlaybackState.Playing(playbackRate);
                _isPlaying = true;

                CanPlay = false;
                CanPause = true;
                CanSeekForward = true;
                CanSeekBackward = true;
                // Clearing the rate clears the continuous-seek snapshot, so a timer still running
                // returns early on its next tick.
                ContinuousSeekRate = null;

                OnPropertyChanged(nameof(this.IsPlaying));
                OnPropertyChanged(nameof(this.IsPaused));
                OnPropertyChanged(nameof(this.IsSeekingForward));
                OnPropertyChanged(nameof(this.IsSeekingBackward));
                OnPropertyChanged(nameof(this.Speed));
            }

            return true;
        }

        /// <summary>
        /// Pauses the player at rate 1.0, then applies any pending SeekToOnPause and
        /// SetCueRangeOnPause once, then rewrites the state and flags. If the player refuses to
        /// pause, nothing else changes.
        /// </summary>
        private async Task<bool> PauseInternal(bool canPlay, bool canSeekForward, bool canSeekBackward, IPlaybackState? newStateIfNotPaused = null)
        {
            var player = Player;

            if (player != null)
            {
                player.PlaybackRate = 1.0f;

                if (!await player.Pause())
                {
                    return false;
                }
            }

            var seekToOnPause = SeekToOnPause;

            if (seekToOnPause.HasValue)
            {
                // Each target is cleared before it is used, so it applies to one pause only.
                SeekToOnPause = null;
                await this.Seek(seekToOnPause.Value, origin: TimelineSeekOrigin.Begin);
            }

            using (BeginNotifySuspensionScopeLocked())
            {
                var setCueRangeOnPause = SetCueRangeOnPause;

                if (setCueRangeOnPause.HasValue)
                {
                    SetCueRangeOnPause = null;
                    CueRange = setCueRangeOnPause.Value;
                }

                // The default is a plain paused state; OnFailed passes the error state instead.
                PlaybackState = newStateIfNotPaused ?? OblaRo.Drawing.Animation.PlaybackState.Paused();
                _isPlaying = false;

                CanPlay = canPlay;
                CanPause = false;
                CanSeekForward = canSeekForward;
                CanSeekBackward = canSeekBackward;
                ContinuousSeekRate = null;

                OnPropertyChanged(nameof(this.IsPlaying));
                OnPropertyChanged(nameof(this.IsPaused));
                OnPropertyChanged(nameof(this.IsSeekingForward));
                OnPropertyChanged(nameof(this.IsSeekingBackward));
                OnPropertyChanged(nameof(this.Speed));

                // Disposing the timer here is what ends timer-driven continuous seeking.
                if (_continuousSeekIntervalTimer != null)
                {
                    _continuousSeekIntervalTimer.Dispose();
                    _continuousSeekIntervalTimer = null;
                }
            }

            return true;
        }

        private async Task<bool> ContinuouslySeekInternal(float rate)
        {
            var player = Player;

            if (player == null)
            {
                return false;
            }

            // The player is paused at the normal rate; from here the position moves only through
            // timer-driven seeks.
            player.PlaybackRate = 1.0f;

            if (!await player.Pause())
            {
                return false;
            }

            using (BeginNotifySuspensionScopeLocked())
            {
                PlaybackState = OblaRo.Drawing.Animation.PlaybackState.ContinuouslySeeking(rate);
                _isPlaying = false;

                CanPlay = false;
                CanPause = true;
                CanSeekForward = true;
                CanSeekBackward = true;
                // Setting the rate records the current Position and time as the starting point for
                // extrapolation.
                ContinuousSeekRate = rate;

                OnPropertyChanged(nameof(this.IsPlaying));
                OnPropertyChanged(nameof(this.IsPaused));
                OnPropertyChanged(nameof(this.IsSeekingForward));
                OnPropertyChanged(nameof(this.IsSeekingBackward));
                OnPropertyChanged(nameof(this.Speed));

                // A timer is created only when none exists, firing at once and then every
                // interval. The interval depends on the direction of the first rate; later rate
                // changes reuse the same timer.
                if (_continuousSeekIntervalTimer == null)
                {
                    var interval = rate < 0
                        ? MediaContext.AppSettings.Audiovisuals.ContinuousSeekReverseInterval
                        : MediaContext.AppSettings.Audiovisuals.ContinuousSeekForwardInterval;

                    _continuousSeekIntervalTimer = new Timer(ContinuouslySeekByInterval, this, TimeSpan.Zero, interval);
                }
            }

            return true;
        }

        /// <summary>
        /// Runs on the timer thread. It computes position = start position + elapsed wall time ×
        /// rate. Example: started at 10s with rate 4, after 2.5s → 20s; with rate -8 after 1s → 2s.
        /// </summary>
        private void ContinuouslySeekByInterval(object? state)
        {
            DateTime? beginTime = _continuousSeekBegin;
            TimeSpan? beginPosition = _continuousSeekBeginPosition;
            float? rate = _continuousSeekRate;

            // A missing snapshot means seeking was stopped or restarted between ticks, so this
            // tick does nothing.
            if (!beginPosition.HasValue || !beginTime.HasValue || !rate.HasValue)
            {
                return;
            }

            TimeSpan period = (DateTime.Now - beginTime.Value).Multiply(rate.Value);
            TimeSpan position = beginPosition.Value + period;

            var range = TotalRange;

            bool isBegin = position <= range.Begin;
            bool isEnd = position >= range.End;

            var seekTask = Seek(position, origin: TimelineSeekOrigin.Begin);

            // Reaching an edge stops seeking after the clamped seek completes. At the begin, Play
            // and forward seeking stay enabled; at the end, only backward seeking does.
            if (isBegin || isEnd)
            {
                seekTask.ContinueWith(t =>
                {
                    PauseInternal(
                        canPlay: isBegin,
                        canSeekForward: isBegin,
                        canSeekBackward: !isBegin).HandleFaulted(LogAspect.Tasks_BackgroundOperation);
                });
            }
        }

        private async Task OblaRoRangeChanged(TimeRange value, TimeRange previous)
        {
            // Any cue range change cancels the pending end and pause targets set by the
            // range-based Play.
            SeekToOblaRoEnd = null;
            SeekToOnPause = null;

            if (IsPositionRestrictedToCueRange)
            {
                // When restricted, a position before the new cue range is moved to its begin.
                if (Position < value.Begin)
                {
                    await Seek(value.Begin, origin: TimelineSeekOrigin.Begin);
                }

                if (Position > value.End)
                {
                    // A position past the new end is handled as reaching the cue end if playing,
                    // otherwise it is just moved to the end.
                    if (IsPlaying)
                    {
                        await OblaRoEnd();
                    }
                    else
                    {
                        await Seek(value.End, origin: TimelineSeekOrigin.Begin);
                    }
                }
            }

            ValueChangeEventArgs<TimeRange> e = new ValueChangeEventArgs<TimeRange>(value, previous, false);
            // The CueRangeChanged event is raised without being awaited, after the position
            // adjustments; faults are only logged.
            Notifier.RaiseEvent(CueRangeChanged, e).HandleFaulted(LogAspect.Tasks_BackgroundOperation);
        }

        private void HandlePlayerPositionChanged(object? sender, ValueChangeEventArgs<TimeSpan> e)
        {
            // Reports from any object other than the current player are ignored, which covers a
            // player that has been replaced or cleared.
            if (sender == Player)
            {
                OnMediaPositionChanged(e.Value);
            }
        }

        #endregion Methods

        #region Properties

        public IPlaybackState PreviousPlaybackState { get; private set; } = default(OblaRo.Drawing.Animation.PlaybackState);

        protected IAudiovisualPlayer Player { get; private set; }

        protected ICommandManager CommandManager { get; }

        protected virtual Range SmoothPlaybackRateRange
        {
            // Without a player the range is empty, so ContinuouslySeek never chooses native
            // playback.
            get { return Player?.SupportedPlaybackRates ?? Range.Empty; }
        }

        protected virtual float PlaybackRate
        {
            get { return Player?.PlaybackRate ?? 1.0f; }
        }

        public IPlaybackState PlaybackState
        {
            get
            {
                return _playbackState;
            }
            private set
            {
                // An unchanged state raises nothing. Otherwise the previous state is kept in
                // PreviousPlaybackState before the dependent notifications and
                // PlaybackStateChanged go out.
                if (!Notifier.SetProperty(ref _playbackState, value, out IPlaybackState previous, true, nameof(PlaybackState)))
                {
                    return;
                }

                PreviousPlaybackState = previous;
                OnPropertyChanged(nameof(this.IsPaused));
                OnPropertyChanged(nameof(this.PreviousPlaybackState));
                Notifier.RaiseEvent(PlaybackStateChanged, new ChangeEventArgs<IPlaybackState>(value, previous, false));
                OnPropertyChanged(nameof(this.PlaybackState));
            }
        }

        public TimeSpan Position
        {
            // A forced position, when present, overrides the last position reported by the player.
            get { return _forcedPosition ?? _position; }
        }

        public TimeRange TotalRange
        {
            get
            {
                return _totalRange;
            }
            protected set
            {
                // The cue range is clamped inside the new total. Begin is raised to the total
                // begin, and an end of zero or past the total end becomes the total end. Example:
                // cue 5–120s with total 0–90s → 5–90s.
                if (!Notifier.SetProperty(ref _totalRange, value, out TimeRange previous, true, nameof(TotalRange)))
                {
                    return;
                }

                TimeRange cueRange = CueRange;
                TimeSpan begin = cueRange.Begin;
                TimeSpan end = cueRange.End;

                if (begin < value.Begin)
                {
                    begin = value.Begin;
                }

                if (end == TimeSpan.Zero || end > value.End)
                {
                    end = value.End;
                }

                CueRange = new TimeRange(begin, end);
                OnPropertyChanged(nameof(this.TotalRange));
            }
        }

        public bool IsAtBegin
        {
            // Both edge properties are false while playing or continuously seeking.
            get { return IsPaused && Position <= TotalRange.Begin; }
        }

        public bool IsAtEnd
        {
            get { return IsPaused && Position >= TotalRange.End; }
        }

        public bool IsPlaying
        {
            get
            {
                return _isPlaying;
            }
            private set
            {
                if (!Notifier.SetProperty(ref _isPlaying, value, out bool previous, true, nameof(IsPlaying)))
                {
                    return;
                }

                OnPropertyChanged(nameof(this.IsPaused));
                OnPropertyChanged(nameof(this.IsPlaying));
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
                float? seekRate = ContinuousSeekRate;

                // Only rates above zero other than 1.0 count. Example: continuous rate 4 or native
                // rate 2.0 → true; normal play at 1.0 → false.
                if (seekRate > 0f && seekRate != 1.0f)
                {
                    return true;
                }

                float rate = PlaybackRate;
                return rate > 0f && rate != 1.0f;
            }
        }

        public bool IsSeekingBackward
        {
            get { return ContinuousSeekRate < 0f || PlaybackRate < 0f; }
        }

        public float Speed
        {
            // The continuous rate wins over the player rate; without either the speed reads 1.0.
            get { return ContinuousSeekRate ?? PlaybackRate; }
        }

        public bool IsContinuouslySeeking
        {
            // A null rate counts as zero, so this is false when no continuous seek is active.
            get { return !_continuousSeekRate.GetValueOrDefault().IsEquivalentToZero(); }
        }

        public float? ContinuousSeekRate
        {
            get
            {
                return _continuousSeekRate;
            }
            private set
            {
                using (TimedLocker.Lock(SyncLock, true))
                {
                    // The snapshot is refreshed only on an actual change. Switching from 4 to 8
                    // restarts extrapolation at the current position, while assigning the same
                    // rate keeps the old start.
                    if (!Notifier.SetProperty(ref _continuousSeekRate, value, out float? previous, true, nameof(ContinuousSeekRate)))
                    {
                        return;
                    }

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

                    OnPropertyChanged(nameof(this.ContinuousSeekRate));
                }
            }
        }

        public bool CanPlay
        {
            get
            {
                return _canPlay;
            }
            private set
            {
                // Each capability flag is written under the sync lock, so that it is changed
                // together with the other seek state.
                using (TimedLocker.Lock(SyncLock, true))
                {
                    Notifier.SetProperty(ref _canPlay, value, nameof(CanPlay));
                }
            }
        }

        public bool CanPause
        {
            get
            {
                return _canPause;
            }
            private set
            {
                using (TimedLocker.Lock(SyncLock, true))
                {
                    Notifier.SetProperty(ref _canPause, value, nameof(CanPause));
                }
            }
        }

        public bool CanSeekForward
        {
            get
            {
                return _canSeekForward;
            }
            private set
            {
                using (TimedLocker.Lock(SyncLock, true))
                {
                    Notifier.SetProperty(ref _canSeekForward, value, nameof(CanSeekForward));
                }
            }
        }

        public bool CanSeekBackward
        {
            get
            {
                return _canSeekBackward;
            }
            private set
            {
                using (TimedLocker.Lock(SyncLock, true))
                {
                    Notifier.SetProperty(ref _canSeekBackward, value, nameof(CanSeekBackward));
                }
            }
        }

        public TimeRange CueRange
        {
            get
            {
                return _cueRange;
            }
            set
            {
                // The cue range is publicly settable. On change, OblaRoRangeChanged runs without
                // being awaited, so position adjustments and CueRangeChanged may complete after
                // the setter returns.
                if (!Notifier.SetProperty(ref _cueRange, value, out TimeRange previous, true, nameof(CueRange)))
                {
                    return;
                }

                OblaRoRangeChanged(value, previous).HandleFaulted(LogAspect.Tasks_BackgroundOperation);
                OnPropertyChanged(nameof(this.CueRange));
            }
        }

        public bool IsPositionRestrictedToCueRange
        {
            get
            {
                return _isPositionRestrictedToCueRange;
            }
            set
            {
                Notifier.SetProperty(ref _isPositionRestrictedToCueRange, value, nameof(IsPositionRestrictedToCueRange));
            }
        }

        public bool IsEmpty
        {
            get { return TotalRange.IsEmpty; }
        }

        public bool HasClock
        {
            // Always true for this media type.
            get { return true; }
        }

        /// <summary>
        /// One-shot targets set by the range-based Play. The cue range setter clears
        /// SeekToOblaRoEnd, OblaRoEnd reads it, and PauseInternal consumes the other two.
        /// </summary>
        public TimeSpan? SeekToOblaRoEnd { get; private set; }

        public TimeSpan? SeekToOnPause { get; private set; }

        public TimeRange? SetCueRangeOnPause { get; private set; }

        #endregion Properties
    }
}
