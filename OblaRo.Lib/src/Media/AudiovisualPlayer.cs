using OblaRo.Extensions;
using OblaRo.Services;
using OblaRo.Spatial;
using OblaRo.Threading;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace OblaRo.Media
{
    /// <summary>
    /// Base for platform players. Subclasses implement Play, Pause, SeekInternal and Initialize,
    /// and report back through OnMediaOpened, OnMediaFailed and OnSourcePositionChanged.
    /// </summary>
    public abstract class AudiovisualPlayer : ServiceBase, IAudiovisualPlayer, IHasDispatcher
    {
        public AudiovisualPlayer(
            IDispatcher dispatcher,
            Lazy<IOblaRoContext> oblaRoContext)
            : base(oblaRoContext)
        {
            Dispatcher = dispatcher;
            // Created once per player; every completion uses TrySet, so only the first open,
            // failure or cancel is kept.
            Open = new TaskCompletionSource<bool>();
        }

        #region Fields

        private float _volume = 1.0f;
        private float _balance;
        private TimeSpan _position;
        private float _playbackRate = 1.0f;
        private string? _source;

        /// <summary>
        /// Seeks requested since the player last reported a position; reset in
        /// OnSourcePositionChanged.
        /// </summary>
        private int _positionRequestCount;

        #endregion Fields

        #region Properties

        protected TaskCompletionSource<bool> Open { get; }
        /// <summary>
        /// A seek already sent and not yet confirmed by a position report.
        /// </summary>
        private TimeSpan? PendingRequestedPosition { get; set; }
        /// <summary>
        /// The latest request made while one is pending; a newer request replaces it.
        /// </summary>
        private TimeSpan? NextRequestedPosition { get; set; }
        public IAudiovisualInfo Info { get; private set; }
        public SizeI Size { get; protected set; }
        public Range SupportedPlaybackRates { get; protected set; } = new Range(1f, 1f);

        /// <summary>
        /// Gets or sets the playback rate multiplier relative to normal playback speed.
        /// 1.0 is normal speed.
        /// </summary>
        /// <remarks>
        /// Value must be within <see cref="SupportedPlaybackRates"/>.
        /// </remarks>
        public float PlaybackRate
        {
            get => _playbackRate;
            set
            {
                // SetProperty returns false for an unchanged value, so the change hook and
                // notification fire only on real changes.
                if (!this.Notifier.SetProperty(ref _playbackRate, value, out _, true))
                    return;
                OnPlaybackRateChanged();
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Gets or sets a value specifying the audio volume of the media in
        /// the range [0.0, 1.0].
        /// </summary>
        /// <remarks>
        /// You can send an algorithmic value in the range from 0.1 to 10.0.
        /// For example, a value of 5.0 increases the volume level to five times
        /// greater than the normal volume.
        /// </remarks>
        public float Volume
        {
            get => _volume;
            set
            {
                if (!this.Notifier.SetProperty(ref _volume, value, out _, true))
                    return;
                OnVolumeChanged();
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Gets or sets a value representing the balance between the right and left
        /// stereo channel of the audio signal. <see cref="Balance"/>
        /// is within the range [-1, +1] where -1 favors the left channel exclusively,
        /// +1 favors the right channel exclusively; both channels are
        /// mixed equally when <see cref="Balance"/> is 0.
        /// This may also be expressed as mixing ratio between left and right
        /// channels where -1 means 100% of the left channel and +1 means 100% of the right channel.
        /// </summary>
        public float Balance
        {
            get => _balance;
            set
            {
                if (!this.Notifier.SetProperty(ref _balance, value, out _, true))
                    return;
                OnBalanceChanged();
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Gets the total duration of the media.
        /// </summary>
        public TimeSpan Duration { get; protected set; }

        /// <summary>
        /// Gets the source path identifying the media.
        /// </summary>
        public string? SourcePath
        {
            get => _source;
            private set => this.Notifier.SetProperty(ref _source, value);
        }

        /// <summary>
        /// Gets the position of the media.
        /// </summary>
        public TimeSpan Position => _position;

        /// <inheritdoc />
        public IDispatcher Dispatcher { get; }

        #endregion Properties

        #region Methods

        public abstract Task<bool> Play();

        public abstract Task<bool> Pause();

        // Seek to a target until the player _position_ changes to match it
        // Prevents intermediate seek commands from being sent.
        public async Task<bool> Seek(TimeSpan position)
        {
            // Always returns true: it means the request was taken, not that the position was
            // reached. Targets are clamped to [0, Duration].
            if (position < TimeSpan.Zero)
                position = TimeSpan.Zero;
            if (position > Duration)
                position = Duration;

            // Within 10 ms of the current position nothing is sent; the event still fires, with
            // equal new and previous values.
            if ((position - Position).TotalMilliseconds.Abs() < 10)
            {
                RaisePositionChanged(position, position);
                return true;
                // already close enough
            }
            // The lock covers only the bookkeeping; SeekInternal is awaited outside it.
            using (SyncLock.Lock())
            {
                _positionRequestCount++;
                // After more than 10 requests with no position report, the staged state is dropped
                // and this request is sent directly, so a player that never reports still receives
                // seek commands.
                if (_positionRequestCount > 10)
                {
                    // It's not making its way through
                    // let's just go with it
                    //
                    PendingRequestedPosition = null;
                    NextRequestedPosition = null;
                }
                else if (PendingRequestedPosition != null)
                {
                    var d0 = (position.TotalMilliseconds - PendingRequestedPosition!.Value.TotalMilliseconds).Abs();
                    // With nothing staged, MaxValue makes d1 huge, so only the pending target is
                    // compared.
                    var d1 = (position.TotalMilliseconds - (NextRequestedPosition ?? TimeSpan.MaxValue).TotalMilliseconds).Abs();
                    if (d0 < 10 || d1 < 10)
                    {
                        // It's close enough to one of the pending requests
                        // Do nothing.
                        return true;
                    }

                    // stage the latest request for fulfillment
                    NextRequestedPosition = position;
                    return true;
                }

                // Request now and prevent new requests from being sent
                PendingRequestedPosition = position;
            }
            // It doesn't exist; send it now
            await SeekInternal(position);
            return true;
        }

        protected abstract Task SeekInternal(TimeSpan value);

        public async Task Load(
            IAudiovisualInfo info,
            TimeSpan position,
            CancellationToken token = default)
        {
            SourcePath = info.Path;
            Info = info;

            // Media without a video stream gets a 0x0 size.
            var size = new SizeI(
                info.VideoStream?.Width ?? 0,
                info.VideoStream?.Height ?? 0);

            if (info.VideoStream?.DisplayAspect is { } aspect)
            {
                // Stretches one side so the stored size shows at its display aspect; it only
                // grows. E.g. 720x480 at 16:9 becomes about 853x480, and 1920x800 at 16:9 becomes
                // 1920x1080.
                if (!aspect.IsEquivalent(size.Aspect))
                {
                    if (size.Aspect.Ratio < aspect.Ratio)
                    {
                        // it's too tall; expand it horizontally instead
                        var multiplier = aspect.Ratio / size.Aspect.Ratio;
                        var newWidth = (size.Width * multiplier).ToInt32();
                        size = new SizeI(newWidth, size.Height);
                    }
                    else
                    {
                        // it's too wide; expand it vertically instead
                        var multiplier = size.Aspect.Ratio / aspect.Ratio;
                        var newHeight = (size.Height * multiplier).ToInt32();
                        size = new SizeI(size.Width, newHeight);
                    }
                }
            }

            // Size, Duration, SourcePath and Info are all set before Initialize runs on the
            // dispatcher.
            Size = size;

            Duration = info.Duration;

            await Dispatcher.InvokeAsync(() =>
            {
                try
                {
                    Initialize(position, token).ContinueWith(t =>
                    {
                        // A fault or cancel after Initialize's first await completes Open the same way.
                        if (t.IsCanceled)
                            Open.TrySetCanceled();
                        else if (t.IsFaulted)
                            Open.TrySetException(t.Exception!.InnerExceptions);
                    }, TaskScheduler.Default);
                }
                catch (OperationCanceledException)
                {
                    // A cancellation raised while starting Initialize cancels Open, so the await
                    // below throws.
                    Open.TrySetCanceled();
                }
            },
            token);

            // Completes when the subclass calls OnMediaOpened or OnMediaFailed, or when Unload
            // cancels; a failure or cancel rethrows here.
            await Open.Task;

            // Reached only after a successful open, so this catches a token canceled afterwards.
            if (token.IsCancellationRequested)
                return;

            // Media that opens with zero duration is treated as a failed load.
            if (Duration == TimeSpan.Zero)
                Guard.Throw(new Exception("Invalid media duration."));
        }

        protected abstract Task Initialize(TimeSpan position, CancellationToken token);

        public virtual Task Unload()
        {
            // Cancels a Load still waiting; has no effect once Open has completed.
            Open.TrySetCanceled();
            return Task.CompletedTask;
        }

        #endregion Methods

        public event EventHandler<ValueChangeEventArgs<TimeSpan>>? PositionChanged;

        protected override async ValueTask DisposeAsyncCore()
        {
            await base.DisposeAsyncCore();
            // Runs after base disposal, so a Load still waiting is canceled during disposal.
            await Unload();
        }

        #region Events: Change Notification

        protected void RaisePositionChanged(TimeSpan value, TimeSpan previous)
            => PositionChanged?.Invoke(
                this,
                new ValueChangeEventArgs<TimeSpan>(value, previous));

        /// <summary>
        /// Called by subclasses when the player reports its position. Clears all seek bookkeeping,
        /// then sends the staged request.
        /// </summary>
        protected void OnSourcePositionChanged(TimeSpan position)
        {
            TimeSpan? next;

            using (SyncLock.Lock())
            {
                next = NextRequestedPosition;
                NextRequestedPosition = null;
                PendingRequestedPosition = null;
                _positionRequestCount = 0;
            }

            // Read before _position changes so the event carries the old value.
            var previous = Position;

            _position = position;

            RaisePositionChanged(position, previous);

            // Send the next request, if any presuming new requests have not beat us to it
            if (next != null)
            {
                using (SyncLock.Lock())
                {
                    // A Seek that ran between the two locks is already pending, so the staged
                    // target is dropped in its favor.
                    if (PendingRequestedPosition != null || NextRequestedPosition != null)
                        return;
                }
                // Not awaited; faults are logged, not thrown to the caller.
                SeekInternal(next.Value).HandleFaulted(LogAspect.Tasks_BackgroundOperation);
            }
        }

        #endregion Events: Change Notification

        #region Events: Media Event Virtuals

        protected virtual void OnMediaFailed(Exception ex)
        {
            // Zero duration plus a faulted Open makes a waiting Load throw ex.
            using (SyncLock.Lock())
                Duration = TimeSpan.Zero;
            Open.TrySetException(ex);
        }

        protected virtual void OnMediaClosed()
        {
        }

        protected virtual void OnMediaEnded()
        {
            // Pauses at the end; a failed pause is only logged.
            Pause().HandleFaulted(LogAspect.Tasks_BackgroundOperation);
        }

        protected virtual void OnMediaOpened()
        {
            Open.TrySetResult(true);
        }

        #endregion Events: Media Event Virtuals

        #region Events: Property Change Virtuals

        /// <summary>
        /// Hooks for subclasses; called only when the value actually changed.
        /// </summary>
        protected virtual void OnVolumeChanged()
        {
        }

        protected virtual void OnBalanceChanged()
        {
        }

        protected virtual void OnPlaybackRateChanged()
        {
        }

        #endregion Events: Property Change Virtuals
    }
}
