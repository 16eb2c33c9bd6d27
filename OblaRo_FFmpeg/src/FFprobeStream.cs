/*
 * Holds one entry of ffprobe's streams array and converts it to a typed stream description.
 * ToAudiovisualStreamInfo picks the video or audio conversion from codec_type and returns null for
 * any other kind. Each conversion maps codec_name to an enum, then parses the string-typed numeric
 * fields with invariant culture. A destination property keeps its default whenever its value is
 * missing or unparsable. The video path also resolves rotation and swaps width and height for
 * rotated frames.
 */
using OblaRo.Spatial;
using System;
using System.Globalization;
using System.Linq;
using System.Text.Json.Serialization;

namespace OblaRo.Media;

public class FFprobeStream
{
    /// <summary>
    /// Gets the index of the stream.
    /// </summary>
    [JsonPropertyName("index")]
    public int Index { get; set; }

    /// <summary>
    /// Gets the codec name.
    /// </summary>
    [JsonPropertyName("codec_name")]
    public string? CodecName { get; set; }

    /// <summary>
    /// Gets the codec's long name.
    /// </summary>
    [JsonPropertyName("codec_long_name")]
    public string? CodecLongName { get; set; }

    /// <summary>
    /// Gets the codec type.
    /// </summary>
    [JsonPropertyName("codec_type")]
    public string? CodecType { get; set; }

    /// <summary>
    /// Seconds as text, parsed by the conversions below; negative values are accepted.
    /// </summary>
    [JsonPropertyName("start_time")]
    public string? StartTime { get; set; }

    [JsonPropertyName("duration")]
    public string? Duration { get; set; }

    /// <summary>
    /// Width and Height read as 0 when the JSON omits them, as it does for audio streams.
    /// </summary>
    [JsonPropertyName("width")]
    public int Width { get; set; }

    [JsonPropertyName("height")]
    public int Height { get; set; }

    [JsonPropertyName("pix_fmt")]
    public string? PixelFormat { get; set; }

    /// <summary>
    /// Kept as text and parsed by FractionI.TryParse in ToVideoStreamInfo; if parsing fails,
    /// AverageFramePerSecond keeps its default.
    /// </summary>
    [JsonPropertyName("avg_frame_rate")]
    public string? AverageFramesPerSecond { get; set; }

    /// <summary>
    /// Parsed as int, so a value outside the int range fails to parse and leaves BitsPerSecond at
    /// its default.
    /// </summary>
    [JsonPropertyName("bit_rate")]
    public string? BitsPerSecond { get; set; }

    [JsonPropertyName("sample_rate")]
    public string? SamplesPerSecond { get; set; }

    [JsonPropertyName("channels")]
    public int Channels { get; set; }

    [JsonPropertyName("sample_aspect_ratio")]
    public string? SampleAspectRatio { get; set; }

    [JsonPropertyName("display_aspect_ratio")]
    public string? DisplayAspectRatio { get; set; }

    [JsonPropertyName("tags")]
    public FFprobeStreamTags? Tags { get; set; }

    [JsonPropertyName("side_data_list")]
    public FFprobeStreamSideData[]? SideDataList { get; set; }



    /// <summary>
    /// Video is tested before audio; codec_type is compared case-sensitively, so any other value,
    /// including null, yields null.
    /// </summary>
    public IAudiovisualStreamInfo? ToAudiovisualStreamInfo()
    {
        if(IsVideo)
        {
            return ToVideoStreamInfo();
        }

        if(IsAudio)
        {
            return ToAudioStreamInfo();
        }

        // ignore data & subtitle streams
        return null;
    }

    /// <summary>
    /// Returns null for non-video streams on its own, so it does not depend on the caller's check.
    /// </summary>
    private VideoStreamInfo? ToVideoStreamInfo()
    {
        if(!IsVideo)
        {
            return null;
        }

        var destination = new VideoStreamInfo
        {
            CodecDescription = CodecLongName
        };

        // Any codec_name not listed here, including null, becomes VideoCodec.Other, while
        // CodecDescription keeps the long name.
        switch (CodecName)
        {
            case "h264":
                destination.Codec = VideoCodec.Avc;
                break;
            case "gif":
                destination.Codec = VideoCodec.Gif;
                destination.CodecDescription = "Graphics Interchange Format (GIF)";
                break;
            case "mpeg1video":
                destination.Codec = VideoCodec.Mpeg1;
                break;
            case "msmpeg4v3":
                destination.Codec = VideoCodec.MsMpeg4v3;
                break;
            case "vc1":
                destination.Codec = VideoCodec.Vc1;
                break;
            case "wmv":
                destination.Codec = VideoCodec.Wmv;
                break;
            case "wmv3":
                destination.Codec = VideoCodec.Wmv3;
                break;
            default:
                destination.Codec = VideoCodec.Other;
                break;
        }

        destination.PixelFormat = PixelFormat?.ToUpper();
        destination.Index = Index;

        if (float.TryParse(Duration, NumberStyles.Float, CultureInfo.InvariantCulture, out var duration) && duration > 0)
        {
            destination.Duration = TimeSpan.FromMilliseconds(duration * 1000);
        }

        if (float.TryParse(StartTime, NumberStyles.Float, CultureInfo.InvariantCulture, out var startTime))
        {
            destination.StartTime = TimeSpan.FromMilliseconds(startTime * 1000);
        }

        if (int.TryParse(BitsPerSecond, NumberStyles.Integer, CultureInfo.InvariantCulture, out var bitrate))
        {
            destination.BitsPerSecond = bitrate;
        }

        if (FractionI.TryParse(AverageFramesPerSecond, out var fractionRate))
        {
            destination.AverageFramePerSecond = fractionRate;
        }

        if (Aspect.TryParse(SampleAspectRatio, out var sampleAspect))
        {
            destination.SampleAspect = sampleAspect;
        }

        if (Aspect.TryParse(DisplayAspectRatio, out var displayAspect))
        {
            destination.DisplayAspect = displayAspect;
        }

        // Side data wins over the rotate tag. The first non-zero side-data rotation is negated, so
        // -90 becomes 90 clockwise, while a tag of "90" is used as is. If both are zero or absent,
        // RotationDegreesClockwise is not set.
        if(SideDataList is not null || Tags is not null)
        {
            float sideDataRotation = SideDataList?.Where(d => d.Rotation != 0f).FirstOrDefault()?.Rotation ?? 0;
            // A missing tag is parsed as an empty string, which fails and yields 0.
            float fVal = float.TryParse(Tags?.Rotate ?? "", NumberStyles.Any, CultureInfo.InvariantCulture, out var rotation) ? rotation : 0;

            if (sideDataRotation != 0)
            {
                destination.RotationDegreesClockwise = -sideDataRotation;
            }
            else if(fVal != 0)
            {
                destination.RotationDegreesClockwise = (float)rotation;
            }
        }

        // Width and height are copied to locals so the swap below leaves this stream's own fields
        // unchanged. For example, a 1920x1080 stream whose destination reports
        // IsOrientationRotated is stored as 1080 wide and 1920 high.
        int width = this.Width;
        int height = this.Height;

        // Rotated video reports the width/height of the unrotated frame, so swap them.
        if (destination.IsOrientationRotated)
        {
            int tmp = height;
            height = width;
            width = tmp;
        }

        destination.Width = width;
        destination.Height = height;

        return destination;
    }

    /// <summary>
    /// Mirrors the video path but parses duration and start time as double and copies Channels
    /// directly, so a missing channels field gives 0.
    /// </summary>
    private AudioStreamInfo? ToAudioStreamInfo()
    {
        if(!IsAudio)
        {
            return null;
        }

        var destination = new AudioStreamInfo();

        // Names are matched exactly; an unlisted or null codec_name becomes AudioCodec.Other.
        switch (CodecName)
        {
            case "aac":
                destination.Codec = AudioCodec.Aac;
                break;
            case "mp2":
                destination.Codec = AudioCodec.Mp2;
                break;
            case "mp3":
                destination.Codec = AudioCodec.Mp3;
                break;
            case "pcm_s16le":
                destination.Codec = AudioCodec.Pcm_s16le;
                break;
            case "wma":
                destination.Codec = AudioCodec.Wma;
                break;
            case "wmapro":
                destination.Codec = AudioCodec.WmaPro;
                break;
            case "wmav2":
                destination.Codec = AudioCodec.Wma2;
                break;
            default:
                destination.Codec = AudioCodec.Other;
                break;
        }

        destination.CodecDescription = CodecLongName;
        destination.Index = Index;

        // Duration in seconds, e.g. "2.5" gives 2500 ms; zero, negative or unparsable values leave
        // Duration unset.
        if (double.TryParse(Duration, NumberStyles.Float, CultureInfo.InvariantCulture, out var duration) && duration > 0)
        {
            destination.Duration = TimeSpan.FromMilliseconds(duration * 1000);
        }

        if (double.TryParse(StartTime, NumberStyles.Float, CultureInfo.InvariantCulture, out var startTime))
        {
            destination.StartTime = TimeSpan.FromMilliseconds(startTime * 1000);
        }

        if (int.TryParse(BitsPerSecond, NumberStyles.Integer, CultureInfo.InvariantCulture, out var bitrate))
        {
            destination.BitsPerSecond = bitrate;
        }

        if (int.TryParse(SamplesPerSecond, NumberStyles.Integer, CultureInfo.InvariantCulture, out var samples))
        {
            destination.SamplesPerSecond = samples;
        }

        destination.Channels = Channels;

        return destination;
    }

    /// <summary>
    /// Exact, case-sensitive match on codec_type; VideoStream and AudioStream in FFprobeInfo filter
    /// on these.
    /// </summary>
    public bool IsVideo => CodecType == "video";

    public bool IsAudio => CodecType == "audio";
}
