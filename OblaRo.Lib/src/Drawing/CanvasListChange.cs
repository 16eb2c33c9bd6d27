using OblaRo.Collections;
using OblaRo.Drawing.Effects;

namespace OblaRo.Drawing
{
    /// <summary>
    /// Swaps the canvas shown by a canvas list, with an optional transition. Undo shows Removed
    /// again, redo shows Added; each direction first restores the children the canvas had when
    /// it was taken off.
    /// </summary>
    public class CanvasListChange : CanvasChange
    {
        public CanvasListChange(Canvas? added, Canvas? removed, DrawingState? removedPriorState, Transition? transition)
        {
            Added = added;
            Removed = removed;
            RemovedAttachedState = removedPriorState;
            Transition = transition;
            // A change with neither an added nor a removed canvas is a no-op.
            HasChanges = added != null || removed != null;
        }

        protected override async Task OnApplyInitial(ICanvasList content)
        {
            if (Added != null)
            {
                // Captures the added canvas's children before undo so a later redo can restore
                // them.
                AddedAttachedState = DrawingState.Create(Added);
            }

            var ras = RemovedAttachedState;
            if (Removed != null && ras != null)
            {
                using (Removed.HoldReference())
                using (await ras.Children.HoldMediaReference())
                {
                    Removed.Children.SetItems(ras.Children);
                    await content.ShowCanvas(Removed, Transition);
                }
            }
        }

        protected override async Task OnApplyFinal(ICanvasList content)
        {
            if (Removed != null)
            {
                RemovedAttachedState = DrawingState.Create(Removed);
            }

            var aas = AddedAttachedState;
            if (Added != null && aas != null)
            {
                using (Added.HoldReference())
                using (await aas.Children.HoldMediaReference())
                {
                    Added.Children.SetItems(aas.Children);
                    await content.ShowCanvas(Added, Transition);
                }
            }
        }

        protected DrawingState? RemovedAttachedState { get; set; }
        protected DrawingState? AddedAttachedState { get; set; }
        protected Transition? Transition { get; }
        public Canvas? Added { get; }
        public Canvas? Removed { get; }
    }
}
