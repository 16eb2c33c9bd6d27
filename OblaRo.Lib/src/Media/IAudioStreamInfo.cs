/*
 * Describes one audio stream's codec, bit rate, sample rate and channel count, on top of shared
 * stream data.
 */
namespace OblaRo.Media;

public interface IAudioStreamInfo : IAudiovisualStreamInfo
{
    AudioCodec Codec { get; }
    string CodecDescription { get; }
    int BitsPerSecond { get; }
    int SamplesPerSecond { get; }
    int Channels { get; }
}
