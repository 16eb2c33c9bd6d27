namespace OblaRo.Windows.Media
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows.Media.Imaging;
    using OblaRo.Media;

    public interface IWaveformBitmapRenderer
    {
        /// <summary>
        /// Draws the waveform of a media file's audio over a time range into a bitmap; the media
        /// offset moves the audio against the media's time line.
        /// </summary>
        Task RenderWaveform(string sourcePath, TimeRange range, TimeSpan mediaOffset, WriteableBitmap target, CancellationToken token = default);
    }
}
