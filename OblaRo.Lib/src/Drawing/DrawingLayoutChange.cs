/*
 * Records a drawing's layout and shape before and after a change, on top of the inherited style
 * handling, and writes the chosen set back when applied. The current layout and shape are read at
 * construction as the final values. A missing previous value defaults to the final one, so that
 * part compares as unchanged.
 */
using OblaRo.Data;
using OblaRo.Spatial;

namespace OblaRo.Drawing
{
    /// <summary>
    /// A change of a drawing layout.
    /// </summary>
    public class DrawingLayoutChange : DrawingStyleChange
    {
        public DrawingLayoutChange(CanvasDrawing drawing, IDataObject? previousLayout = null, IDataObject? previousShape = null, IDataObject? previousStyle = null)
            : base(drawing, previousStyle)
        {
            FinalLayout = drawing.Layout.ToDataObject();
            FinalShape = drawing.Shape.ToDataObject();
            InitialLayout = previousLayout ?? FinalLayout;
            InitialShape = previousShape ?? FinalShape;
            var isShapeChanged = !InitialShape.IsEquivalent(FinalShape);
            var isLayoutChanged = !InitialLayout.IsEquivalent(FinalLayout);
            // HasChanges from the style base is kept, so a difference in style alone also makes
            // this change count.
            HasChanges = HasChanges || isShapeChanged || isLayoutChanged;
        }

        protected override async Task OnApplyInitial(ICanvasList content)
        {
            // Style is written first, then layout, then shape, and ApplyFinal below uses the same
            // order.
            await base.OnApplyInitial(content);
            ApplyLayout(InitialLayout, Drawing);
            ApplyShape(InitialShape, Drawing);
        }

        protected override async Task OnApplyFinal(ICanvasList content)
        {
            await base.OnApplyFinal(content);
            ApplyLayout(FinalLayout, Drawing);
            ApplyShape(FinalShape, Drawing);
        }

        public IDataObject InitialLayout { get; }
        public IDataObject InitialShape { get; }
        public IDataObject FinalLayout { get; }
        public IDataObject FinalShape { get; }
    }
}
