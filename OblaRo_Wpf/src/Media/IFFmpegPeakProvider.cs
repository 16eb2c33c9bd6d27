namespace OblaRo.Media;

/// <summary>
/// The peak provider that decodes the audio through FFmpeg.
/// </summary>
public interface IFFmpegPeakProvider : IPeakProvider
{
}
