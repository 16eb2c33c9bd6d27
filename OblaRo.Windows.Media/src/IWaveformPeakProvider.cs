/*
 * Declares a source of waveform peaks: Init binds a sample reader and a samples-per-pixel count,
 * then GetNextPeak yields successive peaks.
 */
namespace OblaRo.Windows.Media {

    using global::System;
    using global::System.Runtime.CompilerServices;
    using OblaRo.Media;

    public interface IWaveformPeakProvider {

        #region Methods

        void Init(IWaveSampleProvider reader, int samplesPerPixel);
        PeakInfo GetNextPeak();

        #endregion

    }

}
