/*
 * Represents the filled area of an indicator shape. A HitCondition of None makes it unhittable;
 * any other condition makes only its fill count in hit tests. Clone reuses the same drawing and
 * settings and ignores deepCopy.
 */
using OblaRo.Drawing;
using System.Windows.Media;

namespace OblaRo.Windows.Controls.Indicators
{
    public class IndicatorFill : IndicatorPart
    {
        public IndicatorFill(GeometryDrawing drawing, HitCondition hitCondition)
            : this(drawing, hitCondition == HitCondition.None ? HittablePart.None : HittablePart.Fill, hitCondition)
        {
        }

        private IndicatorFill(GeometryDrawing drawing, HittablePart hitPart, HitCondition hitCondition)
            : base(drawing, hitPart, hitCondition)
        {
        }

        public override IndicatorPart Clone(bool deepCopy = false) =>
            new IndicatorFill(Drawing, HitPart, HitCondition);
    }
}
