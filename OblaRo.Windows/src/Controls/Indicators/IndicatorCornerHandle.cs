using System.Windows.Input;
using OblaRo.Extensions;
using System.Windows.Media;

namespace OblaRo.Windows.Controls.Indicators
{
    /// <summary>
    /// Corner handle whose resize cursor follows its diagonal.
    /// </summary>
    public class IndicatorCornerHandle : IndicatorHandle
    {
        public IndicatorCornerHandle(GeometryDrawing drawing, int handleIndex)
            : base(drawing, handleIndex)
        {
            // For a polygon drawing bounding indicator the vertices in drawing space are labeled 0, 1, 2, 3:
            // 
            // Handle Index:
            //
            // 01
            // 32
            Cursor = this.HandleIndex.IsEven() ? Cursors.SizeNWSE : Cursors.SizeNESW;
        }

        public override IndicatorPart Clone(bool deepCopy = false) =>
            new IndicatorCornerHandle(Drawing, HandleIndex);
    }
}
