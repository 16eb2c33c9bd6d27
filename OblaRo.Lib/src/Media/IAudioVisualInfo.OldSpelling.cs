using System;

using OblaRo.Collections;

namespace OblaRo.Media {
    /// <summary>
	/// Defines an interface to read meta data about a media source or file.
	/// </summary>
	public interface IAudioVisualInfo : IMediaInfo {
		/// <summary>Gets the video stream information.</summary>
        IVideoStreamInfo VideoStream { get; }

		/// <summary>Gets the audio stream information.</summary>
        IAudioStreamInfo AudioStream { get; }

		/// <summary>Gets whether the media contains audio.</summary>
        bool HasAudio { get; }

		/// <summary>Gets whether the media contains video</summary>
        bool HasVideo { get; }

		/// <summary>Gets the audio and video stream information.</summary>
        IReadOnlyArray<IAudioVisualStreamInfo> Streams { get; }

		/// <summary>Gets the format of the media.</summary>
        AudioVisualFileFormat Format { get; }

		/// <summary>Gets a description of the format of the media.</summary>
        string FormatDescription { get; }

		/// <summary>Gets the duration of the media.</summary>
        TimeSpan Duration { get; }

		/// <summary>Gets the start time of the media.</summary>
		/// <remarks>This is typically always zero.</remarks>
        TimeSpan StartTime { get; }

		/// <summary>Gets the total number of bytes in a media file.</summary>
        long Bytes { get; }
	}
}
