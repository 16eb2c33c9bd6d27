using System.Windows.Media;

using OblaRo.Drawing;

namespace OblaRo.Media;

/// <summary>
/// Audio-visual media that paints into WPF through its player.
/// </summary>
public interface IWpfAudiovisualMedia : IAudiovisualMedia
{
    /// <summary>
    /// The brush that paints the media as the media brush shows it; null while no player is
    /// attached.
    /// </summary>
    TileBrush? ToWpfBrush(MediaBrush source);
}
