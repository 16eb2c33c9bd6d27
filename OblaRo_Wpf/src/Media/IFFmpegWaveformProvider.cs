namespace OblaRo.Media;

/// <summary>
/// The waveform provider that reads its peaks through FFmpeg.
/// </summary>
public interface IFFmpegWaveformProvider : IWpfWaveformProvider
{
}
