namespace OblaRo.Windows.Media {

    using System;
    using NAudio.Wave;

    /// <summary>
    /// Reads a media file's audio as float samples through Windows Media Foundation.
    /// </summary>
    public class MediaFoundationSampleProvider : IWaveSampleProvider, IDisposable {

        private readonly MediaFoundationReader _reader;
        private readonly ISampleProvider _samples;

        public MediaFoundationSampleProvider(string path) {
            _reader = new MediaFoundationReader(path);
            _samples = _reader.ToSampleProvider();
        }

        public WaveFormat WaveFormat => _samples.WaveFormat;

        /// <summary>
        /// Position in bytes of the decoded stream.
        /// </summary>
        public long Position => _reader.Position;

        public TimeSpan TotalTime => _reader.TotalTime;

        /// <summary>
        /// Media time: the reader's time plus <see cref="MediaOffset"/>.
        /// </summary>
        public TimeSpan CurrentTime {
            get => _reader.CurrentTime + MediaOffset;
            set => _reader.CurrentTime = value - MediaOffset;
        }

        public TimeSpan MediaOffset { get; set; }

        public int Read(float[] buffer, int offset, int count) => _samples.Read(buffer, offset, count);

        public void Dispose() => _reader.Dispose();
    }

}
