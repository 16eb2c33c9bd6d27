using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;

namespace OblaRo.Media;

/// <summary>
/// Draws the waveform of a media file's audio into a WPF bitmap.
/// </summary>
public interface IWpfWaveformProvider : IWaveformProvider
{
    Task RenderWaveform(string sourcePath, TimeRange range, WriteableBitmap target, CancellationToken token = default);
}
