using OblaRo.Drawing;
using OblaRo.Spatial;
using OblaRo.Services;

namespace OblaRo.Graphics.Layout
{
    /// <summary>
    /// Provides information about the size of the container area and how it is used
    /// </summary>
    /// <seealso cref="OblaRo.Graphics.Layout.ILayout" />
    public class CanvasLayout : CanvasLayoutBase
    {
        /// <inheritdoc />
        public CanvasLayout(ICanvasContext canvasContext)
            : base(canvasContext)
        {
        }

        /// <inheritdoc />
        public override CanvasLayoutBase CloneEmpty() => new CanvasLayout(CanvasContext);

        /// <inheritdoc />
        public override ILayoutTransform GetTransform(ILayoutTransform parentTransform)
        {
            // An empty canvas gives an identity transform with an empty size, so no division by
            // zero happens below.
            var layoutSize = CanvasContext.Size;
            if (layoutSize.IsEmpty)
            {
                return new LayoutTransform();
            }

            // Scale per axis from canvas size to resolution, e.g. 1920 pixels over a width of 960
            // gives 2.
            var scaleXY = CanvasContext.Resolution.ToSize() / CanvasContext.Size;
            var matrix = new ScaleTranslateMatrix((Vector) scaleXY);
            return new LayoutTransform(matrix, layoutSize);
        }
    }
}
