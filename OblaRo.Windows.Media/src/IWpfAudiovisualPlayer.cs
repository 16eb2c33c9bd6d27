using System.Windows.Media;
using OblaRo.Drawing;

namespace OblaRo.Media
{
    /// <summary>
    /// An audiovisual player whose video WPF draws through a brush.
    /// </summary>
    public interface IWpfAudiovisualPlayer : IAudiovisualPlayer
    {
        /// <summary>
        /// A brush that paints the player's video in the part and rotation the media brush shows;
        /// null while the player has nothing to paint.
        /// </summary>
        TileBrush ToWpfBrush(MediaBrush source);
    }
}
