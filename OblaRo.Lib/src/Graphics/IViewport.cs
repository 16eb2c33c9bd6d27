/*
 * A transformable visible region of content with a full size, plain and normalized bounds, and
 * flags for full extent and top or bottom position.
 */
using OblaRo.Data;
using OblaRo.Spatial;

namespace OblaRo.Graphics
{
    public interface IViewport : ITransformable
    {
        public bool IsFullBounds { get; }
        public bool IsFullHeight { get; }
        public bool IsAtTop { get; }
        public bool IsAtBottom { get; }

        public Size FullSize { get; }
        public Extent NormalizedBounds { get; }
        public Extent Bounds { get; }
    }
}
