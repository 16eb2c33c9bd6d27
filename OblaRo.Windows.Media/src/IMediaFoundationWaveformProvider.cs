namespace OblaRo.Windows.Media
{
    /// <summary>
    /// The waveform provider that decodes audio through Windows Media Foundation and draws the
    /// waveform into bitmaps.
    /// </summary>
    public interface IMediaFoundationWaveformProvider : IWaveformBitmapRenderer
    {
    }
}
