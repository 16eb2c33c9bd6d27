/*
 * Swaps one drawing for another in a child list, with an optional transition, and swaps them back
 * on ApplyInitial. Just before a drawing leaves the list, its children are recorded in a
 * DrawingState. When that drawing comes back, those children are put back before the transition
 * runs. The two states are rewritten on each apply, so repeated undo and redo always restore the
 * latest children.
 */
using OblaRo.Collections;
using OblaRo.Drawing.Effects;

namespace OblaRo.Drawing
{
    public class DrawingListChange<TDrawing> : CanvasChange
        where TDrawing : CanvasDrawing
    {
        public DrawingListChange(TDrawing? added, TDrawing? removed, DrawingState? removedPriorState, Transition? transition, DrawingChildListBase<TDrawing> list)
        {
            Added = added;
            Removed = removed;
            RemovedAttachedState = removedPriorState;
            List = list;
            Transition = transition;
            // HasChanges is true when either side is non-null, so a change with both sides null
            // does nothing useful.
            HasChanges = added != null || removed != null;
        }

        protected override async Task OnApplyInitial(ICanvasList content)
        {
            if (Added != null)
            {
                // The drawing that is about to leave the list is recorded here, and the next
                // ApplyFinal uses that record to put back its children.
                AddedAttachedState = DrawingState.Create(Added);
            }

            var ras = RemovedAttachedState;
            // If Removed is set but no state has been recorded for it, no transition runs at all.
            if (Removed != null && ras != null)
            {
                // The returning drawing and the media of the recorded children are held while the
                // children are restored and the transition runs, and released afterwards.
                using (Removed.HoldReference())
                using (await ras.Children.HoldMediaReference())
                {
                    Removed.Children.SetItems(ras.Children);
                    // The first argument is the drawing leaving the list and the second is the one
                    // entering; ApplyFinal passes them in the opposite order.
                    await List.Transition(Added, Removed, Transition);
                }
            }
            else if (Removed == null)
            {
                await List.Transition(Added, Removed, Transition);
            }
        }

        protected override async Task OnApplyFinal(ICanvasList content)
        {            
            if (Removed != null)
            {
                // This replaces the prior state passed to the constructor, so the next
                // ApplyInitial restores the children as they were at this redo.
                RemovedAttachedState = DrawingState.Create(Removed);
            }

            var aas = AddedAttachedState;
            if (Added != null && aas != null)
            {
                using (Added.HoldReference())
                using (await aas.Children.HoldMediaReference())
                {
                    Added.Children.SetItems(aas.Children);
                    await List.Transition(Removed, Added, Transition);
                }
            }
            else if (Added == null)
            {
                // With no added drawing there is nothing to restore, so the transition runs
                // directly, with null as the entering drawing.
                await List.Transition(Removed, Added, Transition);
            }
        }

        protected DrawingState? RemovedAttachedState { get; set; }
        protected DrawingState? AddedAttachedState { get; set; }
        protected Transition? Transition { get; }
        protected DrawingChildListBase<TDrawing> List { get; }
        public TDrawing? Added { get; }
        public TDrawing? Removed { get; }
    }
}
