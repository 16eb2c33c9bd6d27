using System;

namespace OblaRo.Media {
    /// <summary>Defines an interface to stream information.</summary>
    public interface IAudioVisualStreamInfo : ICanClone<IAudioVisualStreamInfo> {
        /// <summary>Gets a zero-based index of the stream.</summary>
        int Index { get; }

        /// <summary>Gets the duration of the media. </summary>
        TimeSpan Duration { get; }

        /// <summary>Gets the start time of the media.</summary>
        TimeSpan StartTime { get; }
    }
}
