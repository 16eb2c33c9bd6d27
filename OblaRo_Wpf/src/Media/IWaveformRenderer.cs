using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;

using OblaRo.Collections;

namespace OblaRo.Media;

/// <summary>
/// Draws waveforms from audio peaks.
/// </summary>
public interface IWaveformRenderer
{
}

/// <summary>
/// Draws waveforms from audio peaks into WPF bitmaps.
/// </summary>
public interface IWriteableBitmapWaveformRenderer : IWaveformRenderer
{
    Task RenderWaveform(IReadOnlyArray<PeakInfo> peaks, WriteableBitmap target, WaveformInfo info, CancellationToken token = default);
}
