using System.Windows.Input;
using OblaRo.Extensions;
using System.Windows.Media;

namespace OblaRo.Windows.Controls.Indicators
{
    /// <summary>
    /// Edge handle whose resize cursor follows its axis.
    /// </summary>
    public class IndicatorEdgeHandle : IndicatorHandle
    {
        public IndicatorEdgeHandle(GeometryDrawing drawing, int handleIndex)
            : base(drawing, handleIndex)
        {
            // For a polygon drawing bounding indicator the edges in drawing space are labeled 0, 1, 2, 3:
            // 
            // Handle Index:
            //
            //   0
            // 3   1
            //   2
            Cursor = this.HandleIndex.IsEven() ? Cursors.SizeNS : Cursors.SizeWE;
        }

        public override IndicatorPart Clone(bool deepCopy = false) =>
            new IndicatorEdgeHandle(Drawing, HandleIndex);
    }
}
