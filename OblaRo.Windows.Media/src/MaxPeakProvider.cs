namespace OblaRo.Windows.Media {

    using System;
    using OblaRo.Media;

    /// <summary>
    /// Takes each peak as the largest and smallest sample of its block of samples.
    /// </summary>
    public class MaxPeakProvider : IWaveformPeakProvider {

        private IWaveSampleProvider _reader;
        private float[] _buffer = Array.Empty<float>();

        public void Init(IWaveSampleProvider reader, int samplesPerPixel) {
            _reader = reader;
            _buffer = new float[Math.Max(1, samplesPerPixel)];
        }

        /// <summary>
        /// Reads the next block; the peak's time is the reader's time at the block's start. At the
        /// end of the stream the peak is flat.
        /// </summary>
        public PeakInfo GetNextPeak() {
            var time = _reader.CurrentTime;
            var read = _reader.Read(_buffer, 0, _buffer.Length);
            var max = 0f;
            var min = 0f;
            for (var i = 0; i < read; i++) {
                var sample = _buffer[i];
                if (sample > max)
                    max = sample;
                if (sample < min)
                    min = sample;
            }
            return new PeakInfo(min, max, time);
        }
    }

}
