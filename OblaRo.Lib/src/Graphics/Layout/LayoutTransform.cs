using OblaRo.Spatial;

namespace OblaRo.Graphics.Layout
{
    /// <summary>
    /// Describes a transformation matrix and a layout size
    /// </summary>
    public class LayoutTransform : OblaRo.Spatial.TransformationMatrix, ILayoutTransform
    {
        /// <inheritdoc />
        public LayoutTransform()
            : this(Matrix.Identity, Size.Empty)
        {
        }

        /// <inheritdoc />
        public LayoutTransform(Size size)
            : this(Matrix.Identity, size)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="LayoutTransform" /> class.
        /// </summary>
        /// <param name="transform">The transformation matrix.</param>
        /// <param name="layoutSize">The layout size.</param>
        public LayoutTransform(ITransform transform, Size layoutSize)
            : base(transform)
        {
            // The size is kept apart from the matrix so child layouts can fit against it.
            LayoutSize = layoutSize;
        }

        /// <inheritdoc />
        public Size LayoutSize { get; set; }
    }
}
