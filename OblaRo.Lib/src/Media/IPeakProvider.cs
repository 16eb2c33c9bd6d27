/*
 * Asynchronously returns waveform peaks for a media path, shaped by the given waveform info.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using OblaRo.Collections;

namespace OblaRo.Media;

public interface IPeakProvider : IAsyncDisposable
{
    Task<IReadOnlyArray<PeakInfo>> GetPeaks(string mediaPath, WaveformInfo info, CancellationToken token = default);
}
