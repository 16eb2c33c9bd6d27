/*
 * Base for draggable handles. Every handle is hit anywhere on its shape, hidden handles included,
 * and it starts with an arrow cursor that subclasses can replace.
 */
using System.Windows.Input;
using OblaRo.Drawing;
using System.Windows.Media;

namespace OblaRo.Windows.Controls.Indicators
{
    public abstract class IndicatorHandle : IndicatorPart
    {
        protected IndicatorHandle(GeometryDrawing drawing, int handleIndex)
            : base(drawing, HittablePart.Handle, HitCondition.IncludeHidden)
        {
            HandleIndex = handleIndex;
            Cursor = Cursors.Arrow;
        }

        public int HandleIndex { get; set; }
    }
}
