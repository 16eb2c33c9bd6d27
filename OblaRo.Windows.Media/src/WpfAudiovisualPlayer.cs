/*
 * Plays a media file through a WPF MediaPlayer driven by a MediaClock, with load, play, pause,
 * seek and a video brush. Load runs Initialize on the dispatcher, then waits on the Open
 * completion source, which the opened, failed and unload paths settle. Seek calls are throttled
 * under SyncLock: while one seek is in flight, later targets collapse into a single deferred
 * target. OnSourcePositionChanged issues that target when the clock reports a new time. Each clock
 * time change updates Position and raises PositionChanged.
 */
namespace OblaRo.Windows.Media {

    using System;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows.Media;
    using System.Windows.Media.Animation;
    using OblaRo.Drawing;
    using OblaRo.Extensions;
    using OblaRo.Media;
    using OblaRo.Services;
    using OblaRo.Spatial;
    using OblaRo.Threading;
    using OblaRo.Windows.Extensions;
    using Duration = System.Windows.Duration;

    [ServiceRegistration(default(ServiceInstanceScope), typeof(IWpfAudiovisualPlayer))]
    public class WpfAudiovisualPlayer : ServiceBase, IWpfAudiovisualPlayer {

        #region Fields

        /// <summary>
        /// Last time reported by the clock; Seek compares requests against it and
        /// OnSourcePositionChanged replaces it.
        /// </summary>
        private TimeSpan _position;
        /// <summary>
        /// Counts Seek calls that passed the near-position check since the last clock report; it is
        /// reset on each report, and above ten throttling is bypassed.
        /// </summary>
        private int _positionRequestCount;
        private string _source;
        private float _playbackRate = 1f;

        #endregion

        #region Constructors

        public WpfAudiovisualPlayer(IDispatcher dispatcher, Lazy<IOblaRoContext> oblaRoContext) : base(oblaRoContext) {
            Open = new TaskCompletionSource<bool>();
            Dispatcher = dispatcher;
        }

        #endregion

        #region Properties

        private MediaClock Clock { get; set; }

        private MediaTimeline Timeline { get; set; }

        public MediaPlayer MediaPlayer { get; private set; }
        /// <summary>
        /// Target of the seek issued and not yet confirmed by a clock report; while it is set, new
        /// targets go to NextRequestedPosition.
        /// </summary>
        private TimeSpan? PendingRequestedPosition { get; set; }
        /// <summary>
        /// Latest target deferred by throttling; only the newest survives, and it is sought after
        /// the next clock report.
        /// </summary>
        private TimeSpan? NextRequestedPosition { get; set; }
        /// <summary>
        /// Settled by media opened (true), media failed (exception), cancellation or Unload; Load
        /// awaits it.
        /// </summary>
        protected TaskCompletionSource<bool> Open { get; private set; }
        public SizeI Size { get; protected set; }
        public TimeSpan Duration { get; protected set; }

        public string SourcePath {
            get => _source;
            private set => Notifier.SetProperty(ref _source, value);
        }

        public TimeSpan Position => _position;

        public float PlaybackRate
        {
            get => _playbackRate;
            set
            {
                if (!Notifier.SetProperty(ref _playbackRate, value, exceptional: true)) {
                    return;
                }
                OnPropertyChanged();
            }
        }
        public TimeSpan MediaOffset => TimeSpan.Zero;
        public Range SupportedPlaybackRates { get; } = new Range(1, 1);
        public IDispatcher Dispatcher { get; }

        #endregion

        #region Methods

        public event EventHandler<ValueChangeEventArgs<TimeSpan>> PositionChanged;

        /// <summary>
        /// The VideoDrawing covers the full size that the viewport computes from the natural video
        /// size and the source's normalized bounds, and SetView then applies that viewport to the
        /// brush.
        /// </summary>
        public TileBrush ToWpfBrush(MediaBrush source) {
            var viewport = new Spatial.Viewport(Size.ToSize(), source.Viewport.NormalizedBounds);
            var brush = new DrawingBrush(new VideoDrawing() {
                Player = MediaPlayer,
                Rect = new System.Windows.Rect(0, 0, viewport.FullSize.Width, viewport.FullSize.Height),
                
            });
            brush.SetView(viewport);
            return brush;
        }

        /// <summary>
        /// Clock handlers are removed before the stop, so no position or completion callback runs
        /// against a player being torn down.
        /// </summary>
        public Task Unload() {
            var clock = Clock;
            if (clock != null) {
                clock.CurrentTimeInvalidated -= HandleClockCurrentTimeInvalidated;
                clock.Completed -= HandleClockCompleted;
                clock.Controller.Stop();
            }
            // The player is closed and detached; a load still waiting for it is cancelled. The
            // player is frozen, so a clone, which shares its media state, takes the changes; the
            // clock is released first, as Close refuses a clock-driven player.
            var player = (MediaPlayer)MediaPlayer?.Clone();
            MediaPlayer = null;
            if (player != null) {
                player.MediaFailed -= HandlePlayerMediaFailed;
                player.MediaEnded -= HandlePlayerMediaEnded;
                player.MediaOpened -= HandlePlayerMediaOpened;
                player.Clock = null;
                player.Close();
            }
            // Ends a Load still awaiting Open; it has no effect if Open has already completed.
            Open.TrySetCanceled();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Pause and Play act on the clock controller, since the clock drives the player; without a
        /// loaded clock they do nothing and still return true.
        /// </summary>
        public Task<bool> Pause() {
            Clock?.Controller.Pause();
            return Task.FromResult(true);
        }

        public Task<bool> Play() {
            Clock?.Controller.Resume();
            return Task.FromResult(true);
        }

        public async Task<bool> Seek(TimeSpan position) {
            // Clamps the request into the range from zero to Duration; with a 60 s duration, a
            // request for 75 s becomes 60 s.
            if (position < TimeSpan.Zero) { position = TimeSpan.Zero; }
            if (position > Duration) { position = Duration; }
            // Within 10 ms of the last reported time no seek is made, but listeners still get
            // PositionChanged; at 5000 ms, a request for 5006 ms only raises the event with 5006
            // ms as both values.
            if (System.Math.Abs(position.TotalMilliseconds - _position.TotalMilliseconds) < 10) {
                RaisePositionChanged(position, position);
                return true;
            }

            #region Throttle

            using (TimedLocker.Lock(SyncLock)) {
                // The count rises before the checks, so the eleventh request since the last clock
                // report clears any deferred target and falls through to a direct seek.
                _positionRequestCount++;
                if (_positionRequestCount > 10) {
                    NextRequestedPosition = null;
                }
                else if (PendingRequestedPosition is not null) {
                    if (System.Math.Abs(position.TotalMilliseconds - (PendingRequestedPosition ?? TimeSpan.MaxValue).TotalMilliseconds) < 10 || System.Math.Abs(position.TotalMilliseconds - (NextRequestedPosition  ?? TimeSpan.MaxValue).TotalMilliseconds) < 10) {
                        //throttle.
                        //the last position hasn't played yet. the new target is so close we will have no
                        //visible change if we try and seek to it anyway.
                        return true;
                    }
                    // Overwrites any earlier deferred target, so a burst of requests ends at its
                    // latest position.
                    NextRequestedPosition = position;
                    return true;
                }
                // Marks this target as in flight until the clock reports a time.
                PendingRequestedPosition = position;
            }

            #endregion

            // The seek runs outside the lock; the clock later reports the new time through
            // HandleClockCurrentTimeInvalidated.
            await SeekToInternal(position);
            return true;
        }

        public async Task Load(IAudiovisualInfo info, TimeSpan position, CancellationToken token = default) {
            SourcePath = info.Path;
            // A completed source from an earlier load is replaced, so this call waits for its own
            // open result; an uncompleted one is reused.
            if (Open.Task.IsCompleted) {
                Open = new TaskCompletionSource<bool>();
            }
            // The player and clock are created on the dispatcher thread, because WPF objects are
            // bound to the thread that creates them.
            await Dispatcher.InvokeAsync(() => { Initialize(token, position); });
            // Completes when the media opens; it throws if opening failed, or if Initialize,
            // HandlePlayerMediaOpened or Unload cancelled it.
            await Open.Task;
            if (token.IsCancellationRequested) {
                return;
            }
            // A zero duration left after opening is treated as unusable media.
            if (Duration == TimeSpan.Zero) {
                Guard.Throw(new Exception("Invalid media duration."));
            }
        }

        protected Task SeekToInternal(TimeSpan value) {
            Clock?.Controller.Seek(value, TimeSeekOrigin.BeginTime);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Base disposal runs before the player is released.
        /// </summary>
        protected override async ValueTask DisposeAsyncCore() {
            await base.DisposeAsyncCore();
            await Unload();
        }

        /// <summary>
        /// Runs for each clock time change: it confirms the in-flight seek, clears the throttle
        /// state, publishes the new Position and then issues any deferred target.
        /// </summary>
        protected void OnSourcePositionChanged(TimeSpan position) {
            TimeSpan? throttled = default;
            #region Throttle Control

            using (TimedLocker.Lock(SyncLock)) {
                throttled = NextRequestedPosition;
                NextRequestedPosition = null;
                PendingRequestedPosition = null;   
                _positionRequestCount = 0;
            }

            #endregion

            // The previous value is read before _position changes, so the event carries both.
            var last = Position;
            _position = position;
            RaisePositionChanged(position, last);
            if (throttled.HasValue) {
                using (TimedLocker.Lock(SyncLock)) {
                    // A Seek made during the event handlers is newer than the deferred target, so
                    // the deferred target is dropped.
                    if (PendingRequestedPosition is not null || NextRequestedPosition is not null) {
                        return;
                    }
                }

                // This deferred seek does not set PendingRequestedPosition, so the next Seek call
                // goes straight through.
                SeekToInternal(throttled.Value).HandleFaulted();
            }
        }

        /// <summary>
        /// Runs on the dispatcher under SyncLock; a token cancelled before this point cancels Open
        /// instead of creating a player.
        /// </summary>
        private void Initialize(CancellationToken token, TimeSpan position) {
            try {
                using (TimedLocker.Lock(SyncLock)) {
                    if (token.IsCancellationRequested) { token.ThrowIfCancellationRequested(); }
                    MediaPlayer = new MediaPlayer {
                        ScrubbingEnabled = true,
                        Volume = 1,
                        Position = position
                    };
                    MediaPlayer.MediaFailed += HandlePlayerMediaFailed;
                    MediaPlayer.MediaEnded += HandlePlayerMediaEnded;
                    MediaPlayer.MediaOpened += HandlePlayerMediaOpened;
                    Timeline = new MediaTimeline(new Uri(SourcePath, UriKind.Absolute));
                    Clock = Timeline.CreateClock();
                    // Attaching the clock makes it drive playback; it is paused at once and moved
                    // to the start position, so the media opens stopped there.
                    MediaPlayer.Clock = Clock;
                    Clock.Controller.Pause();
                    Clock.Controller.Seek(position, TimeSeekOrigin.BeginTime);
                    // Freezing comes last because a frozen object can no longer be changed.
                    Timeline.Freeze();
                    MediaPlayer.Freeze();
                }
            } catch (OperationCanceledException) { Open.TrySetCanceled(); }
        }

        private void RaisePositionChanged(TimeSpan value, TimeSpan previous) {
            PositionChanged?.Invoke(this, new ValueChangeEventArgs<TimeSpan>(value, previous));
        }

        /// <summary>
        /// Both the clock's completion and the player's end lead to Pause, whose result is not
        /// awaited.
        /// </summary>
        private void HandleClockCompleted(object sender, EventArgs e) { Pause(); }

        private void HandlePlayerMediaEnded(object sender, EventArgs e) { Pause(); }

        /// <summary>
        /// A null CurrentTime is skipped, so only real clock times reach OnSourcePositionChanged.
        /// </summary>
        private void HandleClockCurrentTimeInvalidated(object sender, EventArgs e) {
            var current = Clock.CurrentTime;
            if (current.HasValue) { OnSourcePositionChanged(current.Value); }
        }

        /// <summary>
        /// If Unload has already cleared MediaPlayer, the load is cancelled. Otherwise the natural
        /// size and duration are recorded, and clock events are hooked only now, so position
        /// reports begin after opening.
        /// </summary>
        private void HandlePlayerMediaOpened(object sender, EventArgs e) {
            var player = MediaPlayer;
            if (player == null) {
                Open.TrySetCanceled();
                return;
            }
            var sourceWidth = player.NaturalVideoWidth;
            var sourceHeight = player.NaturalVideoHeight;
            var info = Clock.NaturalDuration;
            using (TimedLocker.Lock(SyncLock)) {
                Clock.CurrentTimeInvalidated += HandleClockCurrentTimeInvalidated;
                Clock.Completed += HandleClockCompleted;
                Size = new SizeI(sourceWidth, sourceHeight);
                // A natural duration without a time span falls back to
                // Constants.AudiovisualMaxDuration.
                Duration = info.HasTimeSpan ? info.TimeSpan : Constants.AudiovisualMaxDuration;
            }
            // Paused again so that opening never starts playback; Play must be called.
            Clock.Controller.Pause();
            Open.TrySetResult(true);
        }

        /// <summary>
        /// A zero duration marks the failure, and Open carries the player's exception to the
        /// awaiting Load.
        /// </summary>
        private void HandlePlayerMediaFailed(object sender, ExceptionEventArgs e) {
            using (TimedLocker.Lock(SyncLock)) {
                Duration = TimeSpan.Zero;
            }
            Open.TrySetException(e.ErrorException);
        }

        #endregion

    }

}
