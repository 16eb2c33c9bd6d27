using OblaRo.Collections;
using OblaRo.Data;

namespace OblaRo.Graphics
{
    /// <summary>
    /// Representes any graphical media item that is being played in OblaRo.
    /// <para>
    /// Ex: Video, Audio (displayed as a Waveform graphic), Image
    /// </para>
    /// </summary>
    public interface IMediaContainer : IDrawing
    {
        /// <summary>
        /// Gets the container for overlays that appear on top of the media.
        /// </summary>
        public Drawing OverlayContainer { get; }

        /// <summary>
        /// Gets the container for panes.
        /// </summary>
        public Drawing PaneContainer { get; }
    }
}
