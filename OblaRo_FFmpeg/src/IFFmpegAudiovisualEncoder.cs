using OblaRo.Spatial;
using OblaRo.Threading;

namespace OblaRo.Media;

/// <summary>
/// The FFmpeg encoder: every <see cref="IAudiovisualEncoder"/> job, plus a waveform picture of a
/// file's audio, which the peak provider reads back column by column.
/// </summary>
public interface IFFmpegAudiovisualEncoder : IAudiovisualEncoder
{
    /// <summary>
    /// Writes a picture of the audio waveform of the range (the whole file when null) at the given
    /// resolution to outPath.
    /// </summary>
    Task GenerateAudioWaveformImage(string path, TimeRange? range, global::OblaRo.Drawing.Color foreground,
        global::OblaRo.Drawing.Color background, SizeI resolution, string outPath, IExecutionStatus status);
}
