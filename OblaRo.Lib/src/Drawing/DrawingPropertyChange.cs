/*
 * Records a drawing's visibility and z-index before and after a change, and sets both back when
 * applied. The current values are read at construction as the final values, and a null previous
 * value means that property is unchanged.
 */
namespace OblaRo.Drawing
{
    /// <summary>
    /// A change of a drawing visibility status or zindex.
    /// </summary>
    public class DrawingPropertyChange : DrawingChange
    {
        public DrawingPropertyChange(CanvasDrawing drawing, bool? previousVisibility = null, int? previousZIndex = null)
            : base(drawing)
        {
            FinalVisibility = drawing?.IsVisible ?? false;
            FinalZIndex = drawing?.ZIndex ?? 0;
            InitialVisibility = previousVisibility ?? FinalVisibility;
            InitialZIndex = previousZIndex ?? FinalZIndex;
            // Example: previous visibility false, the drawing now visible, and z-index unchanged
            // gives HasChanges true.
            HasChanges = FinalVisibility != InitialVisibility || FinalZIndex != InitialZIndex;
        }

        protected override Task OnApplyInitial(ICanvasList content)
        {
            // Both properties are always written, and an unchanged one simply gets its own value
            // again.
            Drawing.ZIndex = InitialZIndex;
            Drawing.IsVisible = InitialVisibility;
            return Task.CompletedTask;
        }

        protected override Task OnApplyFinal(ICanvasList content)
        {
            Drawing.ZIndex = FinalZIndex;
            Drawing.IsVisible = FinalVisibility;
            return Task.CompletedTask;
        }

        protected bool InitialVisibility { get; }
        protected bool FinalVisibility { get; }
        protected int InitialZIndex { get; }
        protected int FinalZIndex { get; }
    }
}
