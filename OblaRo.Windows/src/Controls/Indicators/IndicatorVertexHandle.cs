/*
 * A handle on a single vertex of the shape. It keeps the arrow cursor from IndicatorHandle and
 * clones with the same drawing and index.
 */
using System.Windows.Media;

namespace OblaRo.Windows.Controls.Indicators
{
    public class IndicatorVertexHandle : IndicatorHandle
    {
        public IndicatorVertexHandle(GeometryDrawing drawing, int handleIndex)
            : base(drawing, handleIndex)
        {
        }

        public override IndicatorPart Clone(bool deepCopy = false) =>
            new IndicatorVertexHandle(Drawing, HandleIndex);
    }
}
