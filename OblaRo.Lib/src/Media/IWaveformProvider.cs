/*
 * Waveform settings and media context, with asynchronous disposal.
 */
using System;
using OblaRo.Settings;

namespace OblaRo.Media;

public interface IWaveformProvider : IAsyncDisposable
{
    WaveformSettings WaveformSettings { get; }
    IMediaContext MediaContext { get; }
}
