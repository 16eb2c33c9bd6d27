using System.Threading.Tasks;
using TimelineSeekOrigin = OblaRo.Graphics.Animation.TimelineSeekOrigin;
using ITimeline = OblaRo.Graphics.Animation.ITimeline;
using IPlaybackState = OblaRo.Graphics.Animation.IPlaybackState;
using OblaRo.Extensions;

namespace OblaRo.Drawing.Animation
{
    /// <summary>
    /// Represents a timeline that proxies all work to a source timeline.
    /// This functionality enables clients to program to a single timeline
    /// instance even if the underlying behavior swaps from one timeline 
    /// implementation to another. 
    /// </summary>
    public class TimelineProxy : ObservableObject, ITimeline
    {
        #region Fields

        /// <summary>
        /// Starts with a concrete Timeline so every forwarding member has a target before a caller
        /// assigns Source.
        /// </summary>
        private ITimeline _source = new Timeline();

        #endregion
        #region Constructors

        /// <summary>
        /// Initializes a class instance.
        /// </summary>
        public TimelineProxy()
        {
        }

        #endregion
        #region Methods

        /// <inheritdoc />
        public Task<bool> Play()
        {
            return Source.Play();
        }

        /// <inheritdoc />
        public virtual Task<bool> Play(System.TimeSpan begin, System.TimeSpan end, System.TimeSpan? seekToOnPause = null, System.TimeSpan? seekToOnEnded = null, TimeRange? setCueRangeOnPause = null)
        {
            return Source.Play(begin, end, seekToOnPause, seekToOnEnded, setCueRangeOnPause);
        }

        /// <inheritdoc />
        public Task<bool> Pause()
        {
            return Source.Pause();
        }

        /// <inheritdoc />
        public virtual Task<bool> Seek(System.TimeSpan offset, TimelineSeekOrigin origin = TimelineSeekOrigin.Begin)
        {
            return Source.Seek(offset, origin);
        }

        /// <inheritdoc />
        public Task<bool> ContinuouslySeek(float rate)
        {
            return Source.ContinuouslySeek(rate);
        }

        /// <inheritdoc />
        public ITimeline FindSource(bool isClockPreferred = false)
        {
            // Read Source once so the checks and the returned value all refer to the same
            // timeline.
            var source = Source;
            if (source == null)
            {
                return null;
            }

            // Without a clock preference the immediate source is the answer, even when it is
            // another proxy.
            if (!isClockPreferred)
            {
                return source;
            }

            // A source without a clock has nothing to gain from unwrapping, so it is returned as
            // is.
            if (!source.HasClock)
            {
                return source;
            }

            // Only nested proxies are unwrapped further. Any other timeline type ends the search
            // and is returned itself.
            return (source as TimelineProxy)?.FindSource(true) ?? source;
        }

        /// <inheritdoc />
        public bool ResetCueRange()
        {
            return Source.ResetCueRange();
        }

        /// <inheritdoc />
        public Task<bool> SetPlaybackState(IPlaybackState newState)
        {
            return Source.SetPlaybackState(newState);
        }

        /// <inheritdoc />
        public override string ToString()
        {
            return this.ToDiagnostic(Source);
        }

        #endregion
        #region Events

        /// <inheritdoc />
        public event System.EventHandler EndCueRange;

        /// <inheritdoc />
        public event System.EventHandler<ValueChangeEventArgs<TimeRange>> CueRangeChanged;

        /// <inheritdoc />
        public event System.EventHandler<ValueChangeEventArgs<System.TimeSpan>> PositionChanged;

        /// <inheritdoc />
        public event System.EventHandler<ChangeEventArgs<IPlaybackState>> PlaybackStateChanged;

        /// <summary>
        /// Raises the <see cref="PositionChanged"/> event.
        /// This method is protected virtual so that it may be overriden in derived classes.
        /// </summary>
        /// <param name="e">The changed value information.</param>
        protected virtual void RaisePositionChanged(ValueChangeEventArgs<System.TimeSpan> e)
        {
            PositionChanged?.Invoke(this, e);
        }

        /// <summary>
        /// Raises the <see cref="CueRangeChanged"/> event.
        /// </summary>
        /// <param name="e">The changed value information.</param>
        private void RaiseCueRangeChanged(ValueChangeEventArgs<TimeRange> e)
        {
            CueRangeChanged?.Invoke(this, e);
        }

        /// <summary>
        /// Raises the <see cref="PlaybackStateChanged"/> event.
        /// </summary>
        /// <param name="e">The changed value information.</param>
        private void RaiseStateChanged(ChangeEventArgs<IPlaybackState> e)
        {
            PlaybackStateChanged?.Invoke(this, e);
        }

        #endregion
        #region Event Handlers

        /// <summary>
        /// Handles the source's <see cref="System.ComponentModel.INotifyPropertyChanged.PropertyChanged"/> event.
        /// </summary>
        private void HandleSourcePropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Source notifications are re-raised under the same property name, with a flag set
            // only for Position.
            var isTimeSpanChanged = e.PropertyName == nameof(Position);
            OnPropertyChanged(isTimeSpanChanged, e.PropertyName);
        }

        /// <summary>
        /// Handles the source's <see cref="Timeline.EndCueRange"/> event.
        /// </summary>
        /// <param name="sender">The event sender.</param>
        /// <param name="e">The event data.</param>
        private void Value_EndCueRange(object sender, System.EventArgs e)
        {
            // Re-raised with this proxy as sender, so subscribers never see which inner timeline
            // fired.
            this.EndCueRange?.Invoke(this, e);
        }

        /// <summary>
        /// Handles the source's <see cref="Timeline.PlaybackStateChanged"/> event.
        /// </summary>
        /// <param name="sender">The event sender.</param>
        /// <param name="e">The event data.</param>
        private void HandleStateChanged(object sender, ChangeEventArgs<IPlaybackState> e)
        {
            RaiseStateChanged(e);
        }

        /// <summary>
        /// Handles the source's <see cref="Timeline.PositionChanged"/> event.
        /// </summary>
        /// <param name="sender">The event sender.</param>
        /// <param name="e">The event data.</param>
        private void HandlePositionChanged(object sender, ValueChangeEventArgs<System.TimeSpan> e)
        {
            RaisePositionChanged(e);
        }

        /// <summary>
        /// Handles the source's <see cref="Timeline.CueRangeChanged"/> event.
        /// </summary>
        /// <param name="sender">The event sender.</param>
        /// <param name="e">The event data.</param>
        private void Value_CueRangeChanged(object sender, ValueChangeEventArgs<TimeRange> e)
        {
            RaiseCueRangeChanged(e);
        }

        #endregion
        #region Properties

        /// <summary>
        /// Gets/sets the source timeline.
        /// </summary>
        public ITimeline Source
        {
            get => _source;
            set
            {
                // SetProperty returns false when the same instance is assigned again, which skips
                // both the unsubscribe and the resubscribe below.
                var isChanged = Notifier.SetProperty(ref _source, value, out var oldValue);
                if (!isChanged)
                {
                    return;
                }

                // Detach from the old source first. Otherwise its events would still reach this
                // proxy after the swap.
                if (oldValue != null)
                {
                    oldValue.PropertyChanged -= HandleSourcePropertyChanged;
                    oldValue.PositionChanged -= HandlePositionChanged;
                    oldValue.PlaybackStateChanged -= HandleStateChanged;
                    oldValue.EndCueRange -= Value_EndCueRange;
                    oldValue.CueRangeChanged -= Value_CueRangeChanged;
                }

                if (value != null)
                {
                    value.PropertyChanged += HandleSourcePropertyChanged;
                    value.PositionChanged += HandlePositionChanged;
                    value.PlaybackStateChanged += HandleStateChanged;
                    value.EndCueRange += Value_EndCueRange;
                    value.CueRangeChanged += Value_CueRangeChanged;
                }

                // The old value is reported as zero, not the previous source's position. Listeners
                // should treat this as a reset rather than a seek delta.
                RaisePositionChanged(new ValueChangeEventArgs<System.TimeSpan>(value != null ? Position : System.TimeSpan.Zero, System.TimeSpan.Zero, false));
                // The old value is reported as TimeRange.Empty for the same reason: the range
                // comes from a different timeline.
                RaiseCueRangeChanged(new ValueChangeEventArgs<TimeRange>(value != null ? CueRange : TimeRange.Empty, TimeRange.Empty, false));
                // Every forwarded property may differ on the new source, so each one is announced.
                // Add any newly forwarded property to this list.
                OnPropertyChanged(nameof(CueRange));
                OnPropertyChanged(nameof(TotalRange));
                OnPropertyChanged(nameof(Position));
                OnPropertyChanged(nameof(HasClock));
                OnPropertyChanged(nameof(IsEmpty));
                OnPropertyChanged(nameof(IsPlaying));
                OnPropertyChanged(nameof(IsPaused));
                OnPropertyChanged(nameof(IsSeekingForward));
                OnPropertyChanged(nameof(IsSeekingBackward));
                OnPropertyChanged(nameof(Speed));
                OnPropertyChanged(nameof(CanPlay));
                OnPropertyChanged(nameof(CanPause));
                OnPropertyChanged(nameof(CanSeekForward));
                OnPropertyChanged(nameof(CanSeekBackward));
                OnPropertyChanged(nameof(IsPositionRestrictedToCueRange));
                OnPropertyChanged(nameof(PlaybackState));
                OnPropertyChanged(nameof(Source));
            }
        }

        #region Implements ITimeline

        /// <inheritdoc />
        public virtual TimeRange CueRange
        {
            get => Source.CueRange;
            set
            {
                Source.CueRange = value;
            }
        }

        /// <inheritdoc />
        public bool IsPositionRestrictedToCueRange
        {
            get => Source.IsPositionRestrictedToCueRange;
            set
            {
                Source.IsPositionRestrictedToCueRange = value;
            }
        }

        /// <inheritdoc />
        public virtual TimeRange TotalRange => Source.TotalRange;

        /// <inheritdoc />
        public virtual System.TimeSpan Position => Source.Position;

        /// <inheritdoc />
        public bool HasClock => Source.HasClock;

        /// <inheritdoc />
        public virtual bool IsEmpty => Source.IsEmpty;

        /// <inheritdoc />
        public bool IsPlaying => Source.IsPlaying;

        /// <inheritdoc />
        public bool IsPaused => Source.IsPaused;

        /// <inheritdoc />
        public bool IsSeekingForward => Source.IsSeekingForward;

        /// <inheritdoc />
        public bool IsSeekingBackward => Source.IsSeekingBackward;

        /// <inheritdoc />
        public float Speed => Source.Speed;

        /// <inheritdoc />
        public bool CanPlay => Source.CanPlay;

        /// <inheritdoc />
        public bool CanPause => Source.CanPause;

        /// <inheritdoc />
        public bool CanSeekForward => Source.CanSeekForward;

        /// <inheritdoc />
        public bool CanSeekBackward => Source.CanSeekBackward;

        /// <inheritdoc />
        public IPlaybackState PlaybackState => Source.PlaybackState;

        /// <inheritdoc />
        public IPlaybackState PreviousPlaybackState => Source.PreviousPlaybackState;

        /// <inheritdoc />
        public System.TimeSpan? SeekToOblaRoEnd => Source.SeekToOblaRoEnd;

        /// <inheritdoc />
        public System.TimeSpan? SeekToOnPause => Source.SeekToOnPause;

        /// <inheritdoc />
        public TimeRange? SetCueRangeOnPause => Source.SetCueRangeOnPause;

        #endregion

        #endregion
    }
}
