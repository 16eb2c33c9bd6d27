namespace OblaRo.Media
{
    using OblaRo;
    using OblaRo.Collections;
    using OblaRo.Data;
    using OblaRo.Extensions;
    using OblaRo.Media;
    using OblaRo.Services;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Defines the properties read from a media file.
    /// </summary>
    public class AudioVisualInfo : MediaInfo<AudioVisualInfo>, IAudioVisualInfo
    {
        /// <summary>
        /// Gets an <see cref="IAudioVisualInfo" /> object with property values
        /// indicating all of the fields are unknown.
        /// </summary>
        public static new IAudioVisualInfo Unknown { get; } = new AudioVisualInfo
        {
            VideoStream = VideoStreamInfo.Unknown,
            AudioStream = AudioStreamInfo.Unknown,
            Streams = ReadOnlyArray.AsReadOnlyArray<IAudioVisualStreamInfo>(VideoStreamInfo.Unknown, AudioStreamInfo.Unknown),
            Format = AudioVisualFileFormat.Unknown,
        };

        /// <summary>
        /// Gets the start time of the media stream. Generally this is <see cref="TimeSpan.Zero"/>.
        /// </summary>
        public TimeSpan StartTime { get; set; }

        /// <summary>
        /// Gets or sets the size of the media in bytes.
        /// </summary>
        public long Bytes { get; set; }

        /// <summary>
        /// Gets the duration of the media stream.
        /// </summary>
        public TimeSpan Duration { get; set; } = Constants.AudioVisualMaxDuration;

        /// <summary>
        /// The stream info for the video stream or null if there is no video stream.
        /// </summary>
        public IVideoStreamInfo VideoStream { get; set; }

        /// <summary>
        /// the stream info for the audio stream or null if there is no audio stream.
        /// </summary>
        public IAudioStreamInfo AudioStream { get; set; }

        /// <summary>
        /// Indicates whether this file has audio content.
        /// </summary>
        public bool HasAudio => AudioStream != null;

        /// <summary>
        /// Indicates whether this file has video content.
        /// </summary>
        public bool HasVideo => VideoStream != null;

        /// <summary>
        /// All stream infos for all of the streams.
        /// </summary>
        /// <remarks>
        /// Note, each of the three contained representations (Streams, VideoStream, AudioStream)
        /// should arguably be <see cref="IReadOnlyBindableArray{T}" /> typed array for
        /// observing, but that would be unpractical performance wise on all of the properties that
        /// set individual elements (e.g. <see cref="VideoStream" /> <see cref="AudioStream" />).
        /// Listening for property change on both <see cref="Streams" /> and e.g. <see cref="VideoStream" />
        /// would be required.
        /// </remarks>
        public IReadOnlyArray<IAudioVisualStreamInfo> Streams { get; set; }

        /// <summary>
        /// The format of the file (as a member of the <see cref="AudioVisualFileFormat"/>
        /// enumeration).
        /// </summary>
        public AudioVisualFileFormat Format { get; set; }

        /// <summary>
        /// The format as reported by the file.
        /// </summary>
        public string FormatDescription { get; set; }

        /// <inheritdoc/>
        /// <remarks>
        /// This implementation provides handling of all of the sub-types of IAudioVisualInfo.
        /// </remarks>
        public override void CopyTo(AudioVisualInfo destination, bool deepCopy = false)
        {
            // The base copy runs first, so the fields assigned after it win over anything the base
            // sets.
            base.CopyTo(destination, deepCopy);
            destination.StartTime = StartTime;
            destination.Duration = Duration;
            destination.Format = Format;
            destination.Bytes = Bytes;
            destination.FormatDescription = FormatDescription;
            // A deep copy clones the stream list, and the audio and video streams are then taken
            // from that cloned list, so they stay the same objects as its elements.
            destination.Streams = deepCopy
                ? Streams.SelectClonesToReadOnly(false)
                : Streams;
            // The stream is cloned on its own only when the cloned list holds no video stream, for
            // example when Streams is null.
            destination.VideoStream = deepCopy
                ? destination.Streams?.FirstOrDefault<IVideoStreamInfo>()
                    ?? (IVideoStreamInfo)VideoStream?.Clone(false)
                : VideoStream;
            // The same lookup as for video: the first audio stream in the cloned list, otherwise a
            // separate clone of AudioStream.
            destination.AudioStream = deepCopy
                ?destination.Streams?.FirstOrDefault<IAudioStreamInfo>()
                    ?? (IAudioStreamInfo)AudioStream?.Clone(false)
                : AudioStream;
        }
    }
}
