/*
 * Plays media through a WPF MediaPlayer driven by a MediaClock. Load stores the source and creates
 * a fresh Open completion source. On the dispatcher it builds a player and a clock paused at the
 * start position, then waits on Open: MediaOpened completes it and records size and duration,
 * MediaFailed faults it, and cancellation or Unload cancels it. A seek goes to the clock and stays
 * pending until the clock reports a new time. Seeks that arrive meanwhile overwrite one queued
 * position, and that position is sought when the report comes in. Play and Pause resume and pause
 * the clock, and reaching the end pauses it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Animation;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Settings;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.Spatial;
using OblaRo.Windows.Extensions;

namespace OblaRo.Media
{
    [ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(IWpfAudiovisualPlayer))]
    public partial class WpfAudiovisualPlayer
        : ServiceBase,
          IWpfAudiovisualPlayer
    {
        // MARK: Events
        /// <inheritdoc/>
        public event EventHandler<ValueChangeEventArgs<TimeSpan>>? PositionChanged;

        // MARK: Fields
        private float _playbackRate = 1;
        /// <summary>
        /// Holds the last time reported by the clock; Seek measures how close a request is against
        /// it.
        /// </summary>
        private TimeSpan _position = TimeSpan.Zero;
        /// <summary>
        /// Counts the seeks that get past the near-position check. Once it exceeds 10, each seek
        /// drops any queued position and goes to the clock directly, even while one is pending.
        /// </summary>
        private int _positionRequestCount = 0;
        private string? _source;

        // MARK: Constructors
        public WpfAudiovisualPlayer(
            NativePlayerSettings settings,
            IDispatcher dispatcher,
            Lazy<IOblaRoContext> oblaRoContext)
                : base(oblaRoContext)
        {
            // Open exists from construction on, so Unload or DisposeAsync before any Load can
            // still cancel it.
            this.Open = new TaskCompletionSource<bool>();
            this.Dispatcher = dispatcher;
            this.Settings = settings;
        }

        // MARK: Methods
        /// <inheritdoc />
        public TileBrush ToWpfBrush(MediaBrush source)
        {
            // The viewport combines the video's native size with the brush's normalized bounds.
            var viewport = new Viewport(
                this.Size.ToSize(),
                source.Viewport.NormalizedBounds);
            // The drawing shows the player's video at its full native size, and SetView then
            // applies the viewport to the brush.
            var brush = new DrawingBrush
            {
                Drawing = new VideoDrawing()
                {
                    Player = this.MediaPlayer,
                    Rect = new System.Windows.Rect(
                        0,
                        0,
                        viewport.FullSize.Width,
                        viewport.FullSize.Height)
                }
            };
            brush.SetView(viewport);
            return brush;
        }

        /// <inheritdoc/>
        public Task Unload()
        {
            // The clock handlers are removed before stopping, so the stop raises no more position
            // reports or completion pauses.
            var clock = this.Clock;
            if (clock is not null)
            {
                clock.CurrentTimeInvalidated -= this.HandleClockCurrentTimeInvalidated;
                clock.Completed -= this.HandleClockCompleted;
                clock.Controller.Stop();
            }
            // The player is closed and detached; a load still waiting for it is cancelled. The
            // player is frozen, so a clone, which shares its media state, takes the changes; the
            // clock is released first, as Close refuses a clock-driven player.
            var player = (MediaPlayer?)this.MediaPlayer?.Clone();
            // MediaPlayer is cleared before the close, so a MediaOpened that arrives late finds no
            // player and cancels Open instead of completing it.
            this.MediaPlayer = null;
            if (player is not null)
            {
                player.MediaFailed -= this.HandlePlayerMediaFailed;
                player.MediaEnded -= this.HandlePlayerMediaEnded;
                player.MediaOpened -= this.HandlePlayerMediaOpened;
                player.Clock = null;
                player.Close();
            }
            // If Open has already completed or failed, this does nothing.
            this.Open.TrySetCanceled();
            return Task.CompletedTask;
        }

        /// <inheritdoc />
        public Task<bool> Pause()
        {
            // Without a clock, nothing happens, but the result is still true.
            this.Clock?.Controller.Pause();
            return Task.FromResult(true);
        }

        /// <inheritdoc />
        public Task<bool> Play()
        {
            this.Clock?.Controller.Resume();
            return Task.FromResult(true);
        }

        /// <inheritdoc />
        public async Task<bool> Seek(TimeSpan position)
        {
            // Requests are clamped to the media: with a 60 s duration, a seek to 75 s becomes 60 s
            // and one to -2 s becomes 0.
            if (position < TimeSpan.Zero) { position = TimeSpan.Zero; }
            if (position > this.Duration) { position = this.Duration; }
            
            // If we are only within a short distance from from our current position, and we're
            // trying to seek just slightly forward/backward, then there is no need to seek.
            const double bias = 10;
            // A request within 10 ms of the current position is not sent to the clock;
            // PositionChanged is raised with the request as both the new and the previous value.
            // For example, at 5.000 s a seek to 5.008 s is reported without seeking.
            if (Math.Abs(position.TotalMilliseconds - _position.TotalMilliseconds) < bias)
            {
                this.RaisePositionChanged(position, position);
                return true;
            }

            using (var locker = TimedLocker.Lock(this.SyncLock))
            {
                // Once the count passes 10, the queued position is cleared and
                // PendingRequestedPosition is overwritten below, so this seek goes straight to the
                // clock.
                _positionRequestCount++;
                if (_positionRequestCount > 10)
                {
                    this.NextRequestedPosition = null;
                }
                else if (this.PendingRequestedPosition is not null)
                {
                    // If either the pending or the next seek positions are too close to the
                    // current position, silently exit.
                    if (Math.Abs(
                            position.TotalMilliseconds -
                                (this.PendingRequestedPosition ??
                                    TimeSpan.MaxValue).TotalMilliseconds) <
                        bias ||
                        Math.Abs(
                            position.TotalMilliseconds -
                                (this.NextRequestedPosition ?? TimeSpan.MaxValue).TotalMilliseconds) < bias)
                    {
                        return true;
                    }
                    // While a seek is pending, the newest request replaces any earlier queued one
                    // and is sought only after the clock reports a time.
                    this.NextRequestedPosition = position;
                    return true;
                }
                // With nothing pending, this request becomes the pending one, and the clock seek
                // happens after the lock is released.
                this.PendingRequestedPosition = position;
            }

            await this.SeekToInternal(position);
            return true;
        }

        /// <inheritdoc />
        public async Task Load(
            IAudiovisualInfo info,
            TimeSpan position,
            CancellationToken token = default)
        {
            this.SourcePath = info.Path;
            // Each load gets a new completion source, so waiting here ignores the outcome of an
            // earlier load.
            this.Open = new TaskCompletionSource<bool>();

            // The player and clock are created on the dispatcher thread. A source path that is not
            // absolute makes the Uri constructor throw, and the exception reaches the caller here.
            await this.Dispatcher.InvokeAsync(() =>
            {
                this.Initialize(token, position);
            });

            // Resumes after MediaOpened; a MediaFailed error is rethrown, and a cancelled Open
            // throws TaskCanceledException.
            await this.Open.Task;

            if (token.IsCancellationRequested) { return; }

            // A zero duration counts as a failed load.
            if (this.Duration == TimeSpan.Zero)
            {
                Guard.Throw(new Exception("Invalid media duration."));
            }
        }

        protected Task SeekToInternal(TimeSpan value)
        {
            // The seek is measured from the timeline's start and returns at once; the new position
            // arrives later through the clock's CurrentTimeInvalidated.
            this.Clock?.Controller.Seek(value, TimeSeekOrigin.BeginTime);
            return Task.CompletedTask;

        }
        #region DisposableObject
        /// <inheritdoc/>
        protected override async ValueTask DisposeAsyncCore()
        {
            await base.DisposeAsyncCore();
            // Unload runs after the base disposal and cancels any load still waiting on Open.
            await this.Unload();
        }
        #endregion

        private void Initialize(CancellationToken token, TimeSpan position)
        {
            try
            {
                // The lock is held for the whole setup, so seeks and position updates cannot see a
                // half-built player.
                using var locker = TimedLocker.Lock(this.SyncLock);
                if (token.IsCancellationRequested)
                {
                    // Cancellation before setup creates nothing and cancels Open through the catch
                    // below, so Load's wait throws.
                    token.ThrowIfCancellationRequested();
                }
                
                // ScrubbingEnabled lets the player show frames while it is paused and seeking.
                this.MediaPlayer = new()
                {
                    ScrubbingEnabled = true,
                    Volume = 1.0,
                    Position = position
                };
                this.MediaPlayer.MediaFailed += this.HandlePlayerMediaFailed;
                this.MediaPlayer.MediaEnded += this.HandlePlayerMediaEnded;
                this.MediaPlayer.MediaOpened += this.HandlePlayerMediaOpened;

                this.Timeline = new MediaTimeline(
                    new Uri(this.SourcePath!, UriKind.Absolute));
                // The clock, not the player's own methods, controls playback from here on; it
                // starts paused.
                this.Clock = this.Timeline.CreateClock();
                this.MediaPlayer.Clock = this.Clock;
                this.Clock.Controller.Pause();
                // The clock drives the player from its own start, so the requested position is
                // sought on the clock.
                this.Clock.Controller.Seek(position, TimeSeekOrigin.BeginTime);

                this.Timeline.Freeze();
                this.MediaPlayer.Freeze();
            }
            catch (OperationCanceledException)
            {
                this.Open.TrySetCanceled();
            }
        }

        /// <summary>
        /// The clock reached a new time: it becomes the position, the seek that was waiting on it
        /// is done, and a seek queued meanwhile runs next.
        /// </summary>
        protected void OnSourcePositionChanged(TimeSpan position)
        {
            // The position changes before the lock is taken, so the next Seek compares against the
            // new time.
            var previous = _position;
            _position = position;
            TimeSpan? next;

            using (var locker = TimedLocker.Lock(this.SyncLock))
            {
                // The queued seek becomes the pending one. When nothing is queued, pending becomes
                // null, so the next Seek goes straight to the clock.
                next = this.NextRequestedPosition;
                this.NextRequestedPosition = null;
                this.PendingRequestedPosition = next;
            }

            this.RaisePositionChanged(position, previous);

            if (next is { } nextPosition)
            {
                // The queued seek is started without being awaited.
                this.SeekToInternal(nextPosition).HandleFaulted();
            }
        }

        private void RaisePositionChanged(TimeSpan value, TimeSpan previous)
        {
            this.PositionChanged?.Invoke(this, new ValueChangeEventArgs<TimeSpan>(value, previous));
        }

        // MARK: Event Handlers
        private void HandleClockCompleted(object? sender, EventArgs e)
        {
            // Reaching the end of the clock pauses it instead of leaving it completed.
            this.Pause();
        }

        private void HandlePlayerMediaEnded(object? sender, EventArgs e)
        {
            this.Pause();
        }

        private void HandleClockCurrentTimeInvalidated(object? sender, EventArgs e)
        {
            // A clock with no current time reports nothing.
            var position = this.Clock?.CurrentTime;
            if (position.HasValue)
            {
                this.OnSourcePositionChanged(position.Value);
            }
        }

        private void HandlePlayerMediaOpened(object? sender, EventArgs e)
        {
            var player = this.MediaPlayer;
            // A null player means Unload ran before the media opened, so the waiting load is
            // cancelled.
            if (player is null)
            {
                this.Open.TrySetCanceled();
                return;
            }
            var size = (NativeWidth: player.NaturalVideoWidth, NativeHeight: player.NaturalVideoHeight);
            var clock = this.Clock;
            if (clock is not null)
            {
                // If the natural duration has no TimeSpan, Constants.AudiovisualMaxDuration is
                // used as the duration.
                var duration = clock.NaturalDuration;
                using (var locker = TimedLocker.Lock(this.SyncLock))
                {
                    // Position and completion handlers are attached only once the media has
                    // opened, so no position is reported while a load is still in progress.
                    clock.CurrentTimeInvalidated += this.HandleClockCurrentTimeInvalidated;
                    clock.Completed += this.HandleClockCompleted;
    
                    this.Size = new(size.NativeWidth, size.NativeHeight);
                    this.Duration = duration.HasTimeSpan ? duration.TimeSpan : Constants.AudiovisualMaxDuration;
                    
                }
                // The clock is paused again after opening, so a loaded media never starts playing
                // by itself.
                clock.Controller.Pause();
            }
            // If Open was cancelled first, this call does nothing.
            this.Open.TrySetResult(true);
        }

        private void HandlePlayerMediaFailed(object? sender, ExceptionEventArgs e)
        {
            using (var locker = TimedLocker.Lock(this.SyncLock))
            {
                // The duration goes back to zero, and the load fails with the player's exception.
                this.Duration = TimeSpan.Zero;
            }
            this.Open.TrySetException(e.ErrorException);
        }

        // MARK: Properties
        protected TaskCompletionSource<bool> Open { get; private set; }
        private MediaClock? Clock { get; set; }
        private MediaTimeline? Timeline { get; set; }
        public MediaPlayer? MediaPlayer { get; private set; }
        private TimeSpan? PendingRequestedPosition { get; set; }
        private TimeSpan? NextRequestedPosition { get; set; }
        public SizeI Size { get; protected set; }
        public TimeSpan Duration { get; protected set; }
        public TimeSpan Position => _position;
        public string? SourcePath
        {
            get => _source;
            private set => this.Notifier.SetProperty(ref _source, value);
        }

        public float PlaybackRate
        {
            get => _playbackRate;
            set
            {
                // OnPropertyChanged runs only when SetProperty reports that the value actually
                // changed.
                if (this.Notifier.SetProperty(ref _playbackRate, value, out var prev))
                {
                    this.OnPropertyChanged();
                }
            }
        }

        private NativePlayerSettings Settings { get; }
        /// <summary>
        /// The range goes from 1.0 to 1.0, so normal speed is the only supported rate.
        /// </summary>
        public Range SupportedPlaybackRates { get; } = new Range(1.0f, 1.0f);

        /// <inheritdoc/>
        public IDispatcher Dispatcher { get; }
    }
}
