using System.Windows.Media;

using OblaRo.Drawing;

namespace OblaRo.Media;

/// <summary>
/// Image media that paints into WPF.
/// </summary>
public interface IWpfImageMedia : IImageMedia
{
    /// <summary>
    /// The brush that paints the image as the media brush shows it.
    /// </summary>
    TileBrush ToWpfBrush(MediaBrush source);
}
