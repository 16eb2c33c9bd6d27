using System;
using System.Threading.Tasks;
using OblaRo.Data;

namespace OblaRo.Graphics.Animation
{
    /// <summary>
    /// Reference point for a seek offset; the Cue origins are relative to CueRange rather than the
    /// whole media.
    /// </summary>
    public enum TimelineSeekOrigin
    {
        /// <summary>
        /// Indicates the start of the timeline.
        /// </summary>
        Begin,

        /// <summary>
        /// Indicates the start of the scripted <see cref="TimeRange"/>.
        /// </summary>
        CueBegin,

        /// <summary>
        /// Indicates the current position in the timeline.
        /// </summary>
        Current,

        /// <summary>
        /// Indicates the scripted <see cref="TimeRange"/> end.
        /// </summary>
        CueEnd,

        /// <summary>
        /// Indicates the end of the timeline.
        /// </summary>
        End
    }

    /// <summary>
    /// Controls playback position, speed and the cue range for a media item.
    /// </summary>
    public interface ITimeline : INotify
    {
        public event EventHandler<ValueChangeEventArgs<TimeRange>> CueRangeChanged;

        /// <summary>
        /// Raised when playback reaches the end of the cue range.
        /// </summary>
        public event EventHandler EndCueRange;

        public event EventHandler<ValueChangeEventArgs<TimeSpan>> PositionChanged;

        public event EventHandler<ChangeEventArgs<IPlaybackState>> PlaybackStateChanged;

        /// <summary>
        /// Subrange of TotalRange that playback and seeking are limited to while
        /// IsPositionRestrictedToCueRange is true.
        /// </summary>
        TimeRange CueRange { get; set; }

        bool IsPlaying { get; }

        bool IsPaused { get; }

        bool IsSeekingForward { get; }

        bool IsSeekingBackward { get; }

        float Speed { get; }

        public bool CanPlay { get; }

        public bool CanPause { get; }

        public bool CanSeekForward { get; }

        public bool CanSeekBackward { get; }

        public IPlaybackState PlaybackState { get; }

        /// <summary>
        /// Gets the playback state before the current state. Used for reverting to a previous state.
        /// </summary>
        public IPlaybackState PreviousPlaybackState { get; }

        public TimeRange TotalRange { get; }

        public TimeSpan Position { get; }

        public bool IsEmpty { get; }

        public bool HasClock { get; }

        /// <summary>
        /// Gets or sets a flag indicating whether the position is forced to be within the cue range.
        /// <para>
        /// Usually, this flag is true at the start and false at the end so that a zero-length cue range could occur at the very end of the media.
        /// </para>
        /// </summary>
        bool IsPositionRestrictedToCueRange { get; set; }

        /// <summary>
        /// Position applied when scripted playback ends, as given by seekToOnEnded in Play; null
        /// means none.
        /// </summary>
        TimeSpan? SeekToOblaRoEnd { get; }

        TimeSpan? SeekToOnPause { get; }

        /// <summary>
        /// Cue range applied on pause, as given by setCueRangeOnPause in Play; null leaves the cue
        /// range as it is.
        /// </summary>
        TimeRange? SetCueRangeOnPause { get; }

        public Task<bool> Play();

        /// <param name="seekToOnPause">The offset to seek to when <see cref="Pause"/> is called.</param>
        /// <param name="seekToOnEnded">The offset to seek to when playback completes (reaches the specified <paramref name="end"/> position).</param>
        public Task<bool> Play(TimeSpan begin, TimeSpan end, TimeSpan? seekToOnPause = null, TimeSpan? seekToOnEnded = null, TimeRange? setCueRangeOnPause = null);

        public Task<bool> Pause();

        /// <summary>
        /// The offset is relative to origin, so Seek(TimeSpan.Zero, CueBegin) jumps to the start of
        /// the cue range.
        /// </summary>
        public Task<bool> Seek(TimeSpan offset, TimelineSeekOrigin origin = TimelineSeekOrigin.Begin);

        /// <summary>
        /// Start or continue seeking the video.
        /// </summary>
        /// <remarks>If IsPlaying is true, the seeking will be suspended. The seeking will not be resumed until the video is <see cref="Pause"/>d.</remarks>
        public Task<bool> ContinuouslySeek(float rate);

        /// <summary>
        /// Resets <see cref="CueRange"/> to <see cref="TotalRange"/>.
        /// </summary>
        bool ResetCueRange();

        /// <summary>
        /// Restores a state such as PreviousPlaybackState; the result reports whether it was
        /// applied.
        /// </summary>
        public Task<bool> SetPlaybackState(IPlaybackState newState);
    }
}
