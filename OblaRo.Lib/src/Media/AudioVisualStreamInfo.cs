using OblaRo.Media;
using OblaRo.Services;
using System;
using System.Linq;

namespace OblaRo.Media
{
    public class AudioVisualStreamInfo<TStreamInfo> : ConstructibleObject<TStreamInfo>, IAudioVisualStreamInfo
        where TStreamInfo : AudioVisualStreamInfo<TStreamInfo>, new()
    {
        public int Index { get; set; }

        /// <summary>
        /// Gets the start time of the media. Generally this is <see cref="TimeSpan.Zero"/>.
        /// </summary>
        public TimeSpan StartTime { get; set; }

        /// <summary>
        /// Gets the duration of the media.
        /// </summary>
        public TimeSpan Duration { get; set; } = Constants.AudioVisualMaxDuration;

        public override void CopyTo(TStreamInfo destination, bool deepCopy = false)
        {
            destination.Index = Index;
            destination.Duration = Duration;
            destination.StartTime = StartTime;
        }

        /// <summary>
        /// Explicit interface clone. It goes through object because TStreamInfo cannot be cast
        /// straight to the interface type.
        /// </summary>
        IAudioVisualStreamInfo ICanClone<IAudioVisualStreamInfo>.Clone(bool deepCopy) => (IAudioVisualStreamInfo)(object)Clone(deepCopy);
    }

    public static class AudioVisualInfoExtensions
    {
        /// <summary>
        /// Returns true if the source has a video stream and its average FPS is greater than
        /// <paramref name="minFps"/>.
        /// </summary>
        /// <param name="minFps">The mimimum FPS that the stream must have to return true.
        /// Default is 1.</param>
        public static bool HasMotionVideo(this IAudioVisualInfo i, float minFps = 1f)
        {
            // The comparison is strictly greater, so at the default of 1, a stream averaging
            // exactly 1 fps does not count as motion video.
            return i != null && i.HasVideo && i.VideoStream.AverageFramePerSecond.Quotient > minFps;
        }

        public static TStreamInfo FirstOrDefault<TStreamInfo>(this IReadOnlyArray<IAudioVisualStreamInfo> streams)
            where TStreamInfo : IAudioVisualStreamInfo
        {
            // Returns the first stream of the requested type in list order, or default when none
            // matches. Streams is not checked for null here.
            return streams.OfType<TStreamInfo>().FirstOrDefault();
        }

        public static string ToFileExtension(this AudioVisualFileFormat format)
        {
            switch (format)
            {
                case AudioVisualFileFormat.Asf:
                    return ".asf";
                case AudioVisualFileFormat.Mpeg1:
                    return ".mpg";
                case AudioVisualFileFormat.Mpeg4:
                    return ".mp4";
                case AudioVisualFileFormat.Mp3:
                    return ".mp3";
                case AudioVisualFileFormat.Wma:
                    return ".wma";
                case AudioVisualFileFormat.Wmv:
                    return ".wmv";
                case AudioVisualFileFormat.Unknown:
                case AudioVisualFileFormat.Other:
                default:
                    // Unknown, Other and any unlisted format give null rather than an empty
                    // extension, so callers must check for null before appending it.
                    return null;
            }
        }
    }
}
