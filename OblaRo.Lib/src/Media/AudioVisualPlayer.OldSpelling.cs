/*
 * Base media player that holds shared state (volume, balance, rate, size, duration, position) and
 * leaves actual playback to subclasses through Play, Pause, Initialize and SeekInternal. Load
 * computes the display size, runs Initialize on the dispatcher and then waits on the Open
 * completion source, which the subclass completes by calling OnMediaOpened or OnMediaFailed, or
 * Unload cancels. Seek throttles requests under SyncLock: one seek is outstanding at a time and
 * newer targets are parked. OnSourcePositionChanged, called by the subclass when the media reports
 * a position, publishes it and issues the parked seek.
 */
using OblaRo.Extensions;
using OblaRo.Services;
using OblaRo.Spatial;
using OblaRo.Threading;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace OblaRo.Media {
    public abstract class AudioVisualPlayer : ServiceBase, IAudioVisualPlayer {
        private float _balance;
        private TimeSpan _position;
        private float _volume = 1.0f;
        private String _source;
        private float _playbackRate = 1.0f;
        /// <summary>
        /// Seek requests since the media last reported a position; reset in
        /// OnSourcePositionChanged.
        /// </summary>
        private int _positionRequestCount;

        public abstract Task<Boolean> Play();
        public abstract Task<Boolean> Pause();

        protected abstract void Initialize(CancellationToken token, TimeSpan position);
        protected abstract Task SeekInternal(TimeSpan value);

        public event EventHandler<ChangeEventArgs<TimeSpan>> PositionChanged;

        /// <summary>
        /// A range holding only 1.0 until a subclass sets it.
        /// </summary>
        public Range SupportedPlaybackRates { get; protected set; } = new Range(1.0f, 1.0f);

        public AudioVisualPlayer(IDispatcher dispatcher, Lazy<IOblaRoContext> oblaRoContext) : base(oblaRoContext) {
            this.Dispatcher = dispatcher;
            // Created once here; OnMediaOpened, OnMediaFailed and Unload complete it through Try
            // calls, which do nothing once it has completed, and Load waits on it.
            this.Open = new TaskCompletionSource<Boolean>();
        }

        /// <summary>
        /// Clamps the target into zero through Duration and returns true on every path, including
        /// when the request is only parked.
        /// </summary>
        public async Task<Boolean> Seek(TimeSpan position) {
            if (position < TimeSpan.Zero)
                position = TimeSpan.Zero;
            if (position > this.Duration)
                position = this.Duration;

            // A target within 10 ms of the current position is not sought; listeners just get a
            // change event with equal old and new values.
            if (Math.Abs(position.TotalMilliseconds - this.Position.TotalMilliseconds) < 10) {
                this.RaisePositionChanged(position, position);
                return true;
            }

            using (TimedLocker.Lock(SyncLock)) {
                this._positionRequestCount++;

                // After 10 requests with no position report, the parked target is dropped and this
                // request is sent directly as a new pending seek.
                if (this._positionRequestCount > 10) {
                    this.NextRequestedPosition = null;
                } else if (this.PendingRequestedPosition != null) {
                    // While a seek is outstanding, a target within 10 ms of the pending or parked
                    // one is ignored; otherwise it replaces the parked target, so only the latest
                    // survives. Example: with 5 s pending, Seek(8 s) parks 8 s and Seek(9 s)
                    // replaces it with 9 s, which OnSourcePositionChanged issues later. The
                    // MaxValue fallback keeps a null value from matching.
                    if (Math.Abs(position.TotalMilliseconds - (this.PendingRequestedPosition ?? TimeSpan.MaxValue).TotalMilliseconds) < 10.0
                        || Math.Abs(position.TotalMilliseconds - (this.NextRequestedPosition ?? TimeSpan.MaxValue).TotalMilliseconds) < 10.0)
                        return true;
                    this.NextRequestedPosition = position;
                    return true;
                }

                this.PendingRequestedPosition = position;
            }
            // Runs outside the lock; apart from the overflow case, only the first request after a
            // position report reaches this point.
            await this.SeekInternal(position);
            return true;
        }
        public async Task Load(IAudioVisualInfo info, TimeSpan position, CancellationToken token = default) {
            this.SourcePath = info.Path;
            this.Info = info;

            // Stretches the coded size along one axis to match the display aspect. Example:
            // 720x480 (ratio 1.5) shown at 16:9 (about 1.78) scales the width by about 1.185 to
            // roughly 853; 1920x1080 shown at 4:3 scales the height by about 1.33 to 1440.
            var size = new SizeI(info?.VideoStream?.Width ?? 0, info?.VideoStream?.Height ?? 0);
            var displayAspect = info.VideoStream?.DisplayAspect;
            if (displayAspect != null) {
                if (!displayAspect.Value.IsEquivalent(size.Aspect)) {
                    if (size.Aspect.Ratio < displayAspect.Value.Ratio) {
                        var scale = displayAspect.Value.Ratio / size.Aspect.Ratio;
                        var newWidth = (size.Width * scale).ToInt32();
                        size = new SizeI(newWidth, size.Height);
                    } else {
                        var scale = size.Aspect.Ratio / displayAspect.Value.Ratio;
                        var newHeigth = (size.Height * scale).ToInt32();
                        size = new SizeI(size.Width, newHeigth);
                    }
                }
            }
            // Rotated streams swap width and height after the aspect correction.
            if (info.VideoStream?.IsOrientationRotated ?? false)
                size = size.Transpose();
            this.Size = size;
            this.Duration = info.Duration;

            // A cancellation inside Initialize cancels Open, so the await below throws instead of
            // waiting.
            await this.Dispatcher.InvokeAsync(() => {
                try {
                    this.Initialize(token, position);
                } catch (OperationCanceledException) {
                    this.Open.TrySetCanceled();
                }
            });

            // Waits until the subclass reports open or failure, or Unload cancels; a failure
            // rethrows its exception here.
            await this.Open.Task;

            // Cancelled loads skip the duration check.
            if (token.IsCancellationRequested) return;

            if (this.Duration == TimeSpan.Zero)
                Guard.Throw(new Exception("Invalid media duration."));
        }

        /// <summary>
        /// Cancelling Open releases any Load still waiting on it.
        /// </summary>
        public virtual Task Unload() {
            this.Open.TrySetCanceled();

            return Task.CompletedTask;
        }

        protected override void Dispose(Boolean disposing) {
            base.Dispose(disposing);

            if (disposing) {
                // Unload runs under SyncLock during managed disposal, after the base class has
                // disposed.
                using (TimedLocker.Lock(SyncLock, false)) {
                    this.Unload().HandleFaulted();
                }
            }
        }

        protected void RaisePositionChanged(TimeSpan value, TimeSpan previous) {
            this.PositionChanged?.Invoke(this, new ChangeEventArgs<TimeSpan>(value, previous, false));
        }

        /// <summary>
        /// Clears the request bookkeeping under the lock, publishes the new position, then issues
        /// the parked seek, if any.
        /// </summary>
        protected void OnSourcePositionChanged(TimeSpan position) {
            TimeSpan? nextRequest = null;
            using (TimedLocker.Lock(SyncLock)) {
                nextRequest = this.NextRequestedPosition;
                this.NextRequestedPosition = null;
                this.PendingRequestedPosition = null;
                this._positionRequestCount = 0;
            }

            // The event is raised outside the lock, with the position read before the update as
            // the previous value.
            var previousPosition = this.Position;
            this._position = position;
            this.RaisePositionChanged(position, previousPosition);

            if (nextRequest != null) {
                using (TimedLocker.Lock(SyncLock)) {
                    // A Seek that arrived after the bookkeeping was cleared already has its own
                    // pending seek, so the older parked target is dropped.
                    if (this.PendingRequestedPosition != null || this.NextRequestedPosition != null) return;
                }
                this.SeekInternal(nextRequest.Value).HandleFaulted();
            }
        }
        /// <summary>
        /// Zeroing Duration before faulting Open makes Load's await throw this exception.
        /// </summary>
        protected virtual void OnMediaFailed(Exception ex) {
            using (TimedLocker.Lock(SyncLock)) {
                this.Duration = TimeSpan.Zero;
            }
            this.Open.TrySetException(ex);
        }

        protected virtual void OnMediaClosed() {
        }

        /// <summary>
        /// Reaching the end pauses playback unless a subclass overrides this.
        /// </summary>
        protected virtual void OnMediaEnded() {
            this.Pause().HandleFaulted();
        }

        protected virtual void OnMediaOpened() {
            this.Open.TrySetResult(true);
        }

        protected virtual void OnVolumeChanged() {
        }
        protected virtual void OnBalanceChanged() {
        }

        protected virtual void OnPlaybackRateChanged() {
        }

        private TaskCompletionSource<Boolean> Open { get; }
        private TimeSpan? PendingRequestedPosition { get; set; }
        private TimeSpan? NextRequestedPosition { get; set; }

        public IAudioVisualInfo Info { get; private set; }
        public SizeI Size { get; protected set; }

        public Single Volume {
            get => _volume;
            set {
                // The change hook and the property notification follow only when SetProperty
                // reports a change; Balance and PlaybackRate use the same pattern.
                if (this.Notifier.SetProperty(ref this._volume, value, out var previous)) {
                    this.OnVolumeChanged();
                    this.OnPropertyChanged(nameof(this.Volume));
                }
            }
        }

        public Single Balance {
            get => this._balance;
            set {
                if (this.Notifier.SetProperty(ref this._balance, value, out var previous)) {
                    this.OnBalanceChanged();
                    this.OnPropertyChanged(nameof(this.Balance));
                }
            }
        }
        public TimeSpan Duration {get;protected set; }

        public String SourcePath {
            get => this._source;
            private set { this.Notifier.SetProperty(ref this._source, value); }
        }

        /// <summary>
        /// Updated only by OnSourcePositionChanged, not by Seek.
        /// </summary>
        public TimeSpan Position => this._position;

        public Single PlaybackRate {
            get => _playbackRate;
            set {
                if (this.Notifier.SetProperty(ref this._playbackRate, value, out var previous)) {
                    this.OnPlaybackRateChanged();
                    this.OnPropertyChanged(nameof(this.PlaybackRate));
                }
            }
        }

        /// <summary>
        /// Always zero in this base class.
        /// </summary>
        public TimeSpan MediaOffset => TimeSpan.Zero;

        public IDispatcher Dispatcher { get; }
    }
}
