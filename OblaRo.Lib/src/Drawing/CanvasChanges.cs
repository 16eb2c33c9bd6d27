/*
 * Combines several changes into one that applies them in sequence, awaiting each before starting
 * the next.
 */
using OblaRo.Collections;

namespace OblaRo.Drawing
{
    /// <summary>
    /// A change that represents a collection of other changes.
    /// </summary>
    public class CanvasChanges : CanvasChange
    {
        public CanvasChanges(IReadOnlyArray<CanvasChange> changes, bool doNotReverseOrderForApplyInitial = false)
        {
            Guard.IsNotNull(changes, nameof(changes));

            Changes = changes;
            // A composite with no children, or only empty ones, reports no changes.
            HasChanges = changes.Any(c => c.HasChanges);
            DoNotReverseOrderForApplyInitial = doNotReverseOrderForApplyInitial;
        }

        /// <summary>
        /// Example: with children A, B and C, ApplyFinal runs A, B, C and ApplyInitial runs C, B,
        /// A, so each undo sees the state that later siblings have already rolled back.
        /// </summary>
        protected override async Task OnApplyInitial(ICanvasList content)
        {
            // Undo in reverse order
            var changes = DoNotReverseOrderForApplyInitial ? Changes : Changes.Reverse();
            foreach (var change in changes)
            {
                await change.ApplyInitial(content);
            }
        }

        protected override async Task OnApplyFinal(ICanvasList content)
        {
            foreach (var change in Changes)
            {
                await change.ApplyFinal(content);
            }
        }

        public bool DoNotReverseOrderForApplyInitial { get; }

        public IReadOnlyArray<CanvasChange> Changes { get; }
    }
}
