/*
 * Represents the outline of an indicator shape. It is hit only on its pen stroke, unless the
 * HitCondition is None, which makes it unhittable. It shows a move cursor, and Clone copies the
 * drawing and the hit settings.
 */
using System.Windows.Input;
using OblaRo.Drawing;
using System.Windows.Media;

namespace OblaRo.Windows.Controls.Indicators
{
    public class IndicatorStroke : IndicatorPart
    {
        public IndicatorStroke(GeometryDrawing drawing, HitCondition hitCondition)
            : this(drawing, hitCondition == HitCondition.None ? HittablePart.None : HittablePart.Stroke, hitCondition)
        {
        }

        private IndicatorStroke(GeometryDrawing drawing, HittablePart hitPart, HitCondition hitCondition)
            : base(drawing, hitPart, hitCondition)
        {
            Cursor = Cursors.SizeAll;
        }

        public override IndicatorPart Clone(bool deepCopy = false) =>
            new IndicatorStroke(Drawing, HitPart, HitCondition);
    }
}
