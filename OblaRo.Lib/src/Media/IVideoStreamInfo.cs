/*
 * Describes one video stream: codec, size, pixel format, aspects, average frame rate, bit rate and
 * rotation. Sample and display aspects are optional.
 */
using OblaRo.Spatial;

namespace OblaRo.Media;

public interface IVideoStreamInfo : IAudiovisualStreamInfo
{
    VideoCodec Codec { get; }
    string CodecDescription { get; }
    int Width { get; }
    int Height { get; }
    SizeI Resolution { get; }
    string PixelFormat { get; }
    Aspect Aspect { get; }
    Aspect? SampleAspect { get; }
    Aspect? DisplayAspect { get; }
    FractionI AverageFramePerSecond { get; }
    int BitsPerSecond { get; }
    float RotationDegreesClockwise { get; }
    bool IsOrientationRotated { get; }
}
