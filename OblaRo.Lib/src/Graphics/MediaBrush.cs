using System.Diagnostics.CodeAnalysis;
using OblaRo.Extensions;
using OblaRo.Media;

namespace OblaRo.Graphics
{
    /// <summary>
    /// Provides a media brush using an in-memory or persisted file.
    /// </summary>
    /// <remarks>
    /// Supports images and videos
    /// </remarks>
    public sealed partial class MediaBrush : Brush<MediaBrush>, IMediaBrush
    {
        private MediaDescriptor _media;
        private float _rotation;

        /// <summary>
        /// Gets the media.
        /// </summary>
        public MediaDescriptor Media
        {
            get => _media;
            set => _media = value;
        }

        /// <summary>
        /// Every brush starts with its own viewport, so Viewport is not null unless it is set to
        /// null.
        /// </summary>
        private IViewport _viewport = new Viewport();

        /// <summary>
        /// Gets the viewport.
        /// </summary>
        /// <value>
        /// The viewport.
        /// </value>
        public IViewport Viewport
        {
            get => _viewport;
            set => _viewport = value;
        }

        /// <summary>
        /// Gets the rotation in degrees (0F - 359.999F), see <see cref="MediaBrushExtensions.IsRotatedLeft"/> and <see cref="MediaBrushExtensions.IsRotatedRight"/>.
        /// </summary>
        /// <value>
        /// The rotation.
        /// </value>
        /// <remarks>
        /// 90 means rotated to the left 90 degrees, 180 means upside down, 270 is rotated right 90 degrees
        /// </remarks>
        public float Rotation
        {
            get => _rotation;
            set
            {
                value %= 360.0f;

                // Brings negative angles into range by whole turns, e.g. -90 becomes 270.
                for (; value < 0.0f; value += 360.0f)
                {
                }

                // Brings angles of 360 or more into range, e.g. 450 becomes 90; after both loops
                // the value lies in 0 to under 360.
                for (; value >= 360.0f; value -= 360.0f)
                {
                }

                _rotation = value;
            }
        }
    }
}
