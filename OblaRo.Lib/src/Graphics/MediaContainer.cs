using System.Diagnostics.CodeAnalysis;

namespace OblaRo.Graphics
{
    /// <summary>
    /// Describes a media container
    /// </summary>
    /// <remarks>
    /// Provides a custom abstract implementation for serialization
    /// </remarks>
    public class MediaContainer : MediaContainer<MediaContainer>
    {
    }

    /// <summary>
    /// Describes a media container 
    /// </summary>
    /// <typeparam name="TSelf">The type of the self.</typeparam>
    public abstract class MediaContainer<TSelf> : Drawing<TSelf>, IMediaContainer
        where TSelf : MediaContainer<TSelf>, new()
    {
        /// <summary>
        /// Gets the media overlayer child container.
        /// </summary>
        public Drawing OverlayContainer { get; } = new Drawing();

        /// <summary>
        /// Gets the media container.
        /// </summary>
        public Drawing PaneContainer { get; } = new Drawing();

        /// <summary>
        /// Initializes a new instance of the <see cref="MediaContainer" /> class.
        /// </summary>
        public MediaContainer()
        {
            // The pane is added before the overlay so the overlay stays second among the children;
            // ordering here is what places overlay content after the media pane.
            AddChild(PaneContainer);
            AddChild(OverlayContainer);
        }
    }
}
