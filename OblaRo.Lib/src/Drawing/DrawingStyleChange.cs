/*
 * Records a drawing's style before and after a change and writes the chosen one back through
 * ApplyStyle. The final style is captured at construction, and a null previous style defaults to
 * it, which makes HasChanges false.
 */
using OblaRo.Data;

namespace OblaRo.Drawing
{
    /// <summary>
    /// A change of a drawing style.
    /// </summary>
    public class DrawingStyleChange : DrawingChange
    {
        public DrawingStyleChange(CanvasDrawing drawing, IDataObject? previousStyle)
            : base(drawing)
        {
            FinalStyle = drawing.Style.ToDataObject();
            InitialStyle = previousStyle ?? FinalStyle;
            // Compares the two style snapshots with IsEquivalent rather than by reference, since
            // they are separate data objects.
            HasChanges = !InitialStyle.IsEquivalent(FinalStyle);
        }

        protected override Task OnApplyInitial(ICanvasList content)
        {
            ApplyStyle(InitialStyle, Drawing);
            return Task.CompletedTask;
        }

        protected override Task OnApplyFinal(ICanvasList content)
        {
            ApplyStyle(FinalStyle, Drawing);
            return Task.CompletedTask;
        }

        public IDataObject InitialStyle { get; }
        public IDataObject FinalStyle { get; }
    }
}
