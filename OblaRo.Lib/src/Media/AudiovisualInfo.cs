/*
 * Describes a probed media file and its streams. AudiovisualInfo holds container-level facts plus
 * the full stream list and one shortcut each to a video and an audio stream. AudioStreamInfo and
 * VideoStreamInfo add per-kind details on top of AudiovisualStreamInfo's shared index and timing.
 * Copying runs through CopyTo overrides that each call the base first, so every level copies its
 * own fields. Static Unknown instances serve as placeholders with Unknown codecs, and
 * AudiovisualInfoExtensions adds queries for moving video, typed stream lookup, file extensions
 * and display dimensions.
 */
using System;
using System.Linq;
using OblaRo.Collections;
using OblaRo.Spatial;

namespace OblaRo.Media
{
    public class AudiovisualInfo
        : MediaInfo<AudiovisualInfo>, IAudiovisualInfo, ICanClone<IMediaInfo>
    {
        /// <summary>
        /// A shallow copy shares the same stream list and stream objects. A deep copy clones the
        /// list and then resolves the shortcuts from the cloned list, so they point into the new
        /// list rather than at the source's objects.
        /// </summary>
        public override void CopyTo(AudiovisualInfo destination, bool deepCopy = false)
        {
            base.CopyTo(destination, deepCopy);

            destination.StartTime = StartTime;
            destination.Duration = Duration;
            // The copy keeps this instance's duration validity flag.
            destination.IsDurationValid = IsDurationValid;
            destination.Format = Format;
            destination.Bytes = Bytes;
            destination.FormatDescription = FormatDescription;

            destination.Streams = deepCopy
                ? Streams?.SelectClonesToReadOnly()
                : Streams;

            // Takes the first video stream in the cloned list, which may differ from the source's
            // shortcut if there are several. The shortcut itself is cloned shallowly only when the
            // list holds none or is null.
            destination.VideoStream = deepCopy
                ? destination.Streams?.FirstOrDefault<IVideoStreamInfo>()
                    ?? (IVideoStreamInfo)VideoStream?.Clone(false)
                : VideoStream;

            destination.AudioStream = deepCopy
                ? destination.Streams?.FirstOrDefault<IAudioStreamInfo>()
                    ?? (IAudioStreamInfo)AudioStream?.Clone(false)
                : AudioStream;
        }

        public IVideoStreamInfo VideoStream { get; set; }
        public IAudioStreamInfo AudioStream { get; set; }
        /// <summary>
        /// HasAudio and HasVideo read the shortcut properties, not the Streams list.
        /// </summary>
        public bool HasAudio => AudioStream != null;
        public bool HasVideo => VideoStream != null;

        public IReadOnlyArray<IAudiovisualStreamInfo> Streams { get; set; }

        public AudiovisualFileFormat Format { get;  set; }

        public string FormatDescription { get; set; }

        public TimeSpan StartTime { get; set; } = TimeSpan.Zero;

        public bool IsDurationValid { get; set; }

        /// <summary>
        /// Defaults to Constants.AudiovisualMaxDuration rather than zero, while IsDurationValid
        /// defaults to false.
        /// </summary>
        public TimeSpan Duration { get; set; } = Constants.AudiovisualMaxDuration;

        public long Bytes { get; set; }

        /// <summary>
        /// The shortcuts and the Streams list refer to the same two Unknown placeholder objects.
        /// </summary>
        public static IAudiovisualInfo Unknown { get; } = new AudiovisualInfo
        {
            VideoStream = VideoStreamInfo.Unknown,
            AudioStream = AudioStreamInfo.Unknown,
            Streams = new IAudiovisualStreamInfo[] { VideoStreamInfo.Unknown, AudioStreamInfo.Unknown }.AsReadOnlyArray<IAudiovisualStreamInfo>(),
            Format = AudiovisualFileFormat.Unknown
        };
    }

    public class AudioStreamInfo
        : AudiovisualStreamInfo<AudioStreamInfo>, IAudioStreamInfo, ICanClone<IAudiovisualStreamInfo>
    {
        public override void CopyTo(AudioStreamInfo destination, bool deepCopy = false)
        {
            base.CopyTo(destination, deepCopy);

            destination.Codec = Codec;
            destination.BitsPerSecond = BitsPerSecond;
            destination.SamplesPerSecond = SamplesPerSecond;
            destination.Channels = Channels;
        }

        public AudioCodec Codec { get; set; }
        public string CodecDescription { get; set; }
        public int BitsPerSecond { get; set; }
        public int SamplesPerSecond { get; set; }
        public int Channels { get; set; }

        public static IAudioStreamInfo Unknown { get; } = new AudioStreamInfo
        {
            Codec = AudioCodec.Unknown
        };
    }

    public class VideoStreamInfo
        : AudiovisualStreamInfo<VideoStreamInfo>, IVideoStreamInfo, ICanClone<IAudiovisualStreamInfo>
    {
        public override void CopyTo(VideoStreamInfo destination, bool deepCopy = false)
        {
            base.CopyTo(destination, deepCopy);

            destination.Codec = Codec;
            destination.Width = Width;
            destination.Height = Height;
            destination.AverageFramePerSecond = AverageFramePerSecond;
            destination.BitsPerSecond = BitsPerSecond;
            destination.RotationDegreesClockwise = RotationDegreesClockwise;
            destination.PixelFormat = PixelFormat;
            destination.SampleAspect = SampleAspect;
            destination.DisplayAspect = DisplayAspect;
        }

        public VideoCodec Codec { get; set; }
        public string CodecDescription { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public string PixelFormat { get; set; }
        /// <summary>
        /// Resolution and Aspect come from the raw Width and Height, with no sample or display
        /// aspect and no rotation applied.
        /// </summary>
        public SizeI Resolution => new SizeI(Width, Height);
        public Aspect Aspect => new Aspect(Width, Height);
        public Aspect? SampleAspect { get; set; }
        public Aspect? DisplayAspect { get; set; }
        public FractionI AverageFramePerSecond { get; set; }
        public int BitsPerSecond { get; set; }
        public float RotationDegreesClockwise { get; set; }
        /// <summary>
        /// Negative angles are shifted once by 360, and then a turn strictly between 45 and 135 or
        /// between 225 and 315 degrees counts as rotated. For example, -90 becomes 270 and returns
        /// true, while exactly 45 or 180 returns false.
        /// </summary>
        public bool IsOrientationRotated
        {
            get
            {
                float degrees = RotationDegreesClockwise;
                if (degrees < 0) degrees += 360f;
                return (degrees > 45.0f && degrees < 135.0f)
                    || (degrees > 225.0f && degrees < 315.0f);
            }
        }

        public static IVideoStreamInfo Unknown { get; } = new VideoStreamInfo
        {
            Codec = VideoCodec.Unknown
        };
    }

    /// <summary>
    /// Self-referencing generic base: TStreamInfo lets CopyTo and Clone work on the concrete stream
    /// type. It copies only Index, StartTime and Duration, and subclasses copy the rest after
    /// calling it.
    /// </summary>
    public class AudiovisualStreamInfo<TStreamInfo>
        : ConstructibleObject<TStreamInfo>, IAudiovisualStreamInfo, ICanClone<IAudiovisualStreamInfo>
        where TStreamInfo : AudiovisualStreamInfo<TStreamInfo>, new()
    {
        public override void CopyTo(TStreamInfo destination, bool deepCopy = false)
        {
            destination.Index = Index;
            destination.Duration = Duration;
            destination.StartTime = StartTime;
        }

        /// <summary>
        /// Lets code holding ICanClone&lt;IAudiovisualStreamInfo&gt; clone through the typed Clone,
        /// so the copy keeps its concrete class.
        /// </summary>
        IAudiovisualStreamInfo ICanClone<IAudiovisualStreamInfo>.Clone(bool deepCopy)
        {
            return Clone(deepCopy);
        }

        public int Index { get; set; }
        public TimeSpan StartTime { get; set; } = TimeSpan.Zero;
        public TimeSpan Duration { get; set; } = Constants.AudiovisualMaxDuration;
    }

    public static class AudiovisualInfoExtensions
    {
        /// <summary>
        /// A missing video stream gives false. A zero or unreadable frame rate counts as motion
        /// video, and only a positive rate below minFps rejects it. With the default minFps of 1, a
        /// rate of 0.5 gives false and a rate of 0 gives true.
        /// </summary>
        public static bool HasMotionVideo(this IAudiovisualInfo i, float minFps = 1f)
        {
            if (!i.HasVideo)
                return false;

            // A null video stream gives 0 here, which is then treated like an unknown rate.
            float fps = i.VideoStream?.AverageFramePerSecond.Quotient ?? 0f;

            if (fps > 0 && fps < minFps)
                return false;

            return true;
        }

        /// <summary>
        /// Filters by runtime type with OfType and returns default when no stream of that type
        /// exists.
        /// </summary>
        public static TStreamInfo FirstOrDefault<TStreamInfo>(this IReadOnlyArray<IAudiovisualStreamInfo> streams)
            where TStreamInfo : IAudiovisualStreamInfo
        {
            return streams.OfType<TStreamInfo>().FirstOrDefault();
        }

        /// <summary>
        /// Unknown and any other unlisted format throw ArgumentOutOfRangeException instead of
        /// returning an empty extension.
        /// </summary>
        public static string ToFileExtension(this AudiovisualFileFormat format)
        {
            switch (format) {
                case AudiovisualFileFormat.Asf: return ".asf";
                case AudiovisualFileFormat.Gif: return ".gif";
                case AudiovisualFileFormat.Mpeg1Video: return ".mpg";
                case AudiovisualFileFormat.Mpeg4Video: return ".mp4";
                case AudiovisualFileFormat.Mpeg4Audio: return ".m4a";
                case AudiovisualFileFormat.Mp3: return ".mp3";
                case AudiovisualFileFormat.Wav: return ".wav";
                case AudiovisualFileFormat.Wma: return ".wma";
                case AudiovisualFileFormat.Wmv: return ".wmv";
                default: throw new ArgumentOutOfRangeException(nameof(format));
            }
        }

        /// <summary>
        /// Returns false without moving video, as judged by HasMotionVideo with its default minFps.
        /// When DisplayAspect is set, the coded height is kept and the width comes from the display
        /// aspect; otherwise the raw resolution is used. Rotation is not applied.
        /// </summary>
        public static bool TryGetVideoDimensions(this IAudiovisualInfo info, out Size dimensions)
        {
            dimensions = default;

            if (!info.HasMotionVideo() || (info.VideoStream == null))
                return false;

            IVideoStreamInfo s = info.VideoStream;
            Int32 height = s.Resolution.Height;
            dimensions = (s.DisplayAspect is Aspect displayAspect)
                ? displayAspect.ToSize(height)
                : s.Resolution.ToSize();

            return true;
        }
    }
}
