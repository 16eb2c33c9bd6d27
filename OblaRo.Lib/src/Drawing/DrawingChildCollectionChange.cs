using OblaRo.Collections;
using OblaRo.Drawing.Annotations;

namespace OblaRo.Drawing
{
    /// <summary>
    /// A change that removes and/or inserts a child drawing into the parent drawing.
    /// </summary>
    public class DrawingChildCollectionChange : DrawingChange
    {
        /// <summary>
        /// Null children become empty arrays, so a single add, a single remove, or both can be
        /// recorded.
        /// </summary>
        public DrawingChildCollectionChange(CanvasDrawing? addedChild, CanvasDrawing? removedChild, CanvasDrawing parent)
			: this(addedChild.AsReadOnlyArrayOfWhereNotNull(), removedChild.AsReadOnlyArrayOfWhereNotNull(), parent)
        {
        }

        public DrawingChildCollectionChange(IReadOnlyArray<CanvasDrawing>? addedChildren, IReadOnlyArray<CanvasDrawing>? removedChildren, CanvasDrawing parent)
            : base(parent)
        {
            AddedChildren = addedChildren ?? ReadOnlyArray<CanvasDrawing>.Empty;
            RemovedChildren = removedChildren ?? ReadOnlyArray<CanvasDrawing>.Empty;
            // Empty added and removed sets make this a no-op.
            HasChanges = AddedChildren.Count > 0 || RemovedChildren.Count > 0;
        }

        protected override async Task OnApplyInitial(ICanvasList content)
        {
            // Note that we're keeping a reference to the media while switching scenes.
            // This means that we need to guard against disposing of still active media
            // in ApplyFinal. (If media is disposed of, then it can't be reapplied.)
            using (await RemovedChildren.HoldMediaReference())
            {
                // Clear any annotations that return to their initial state after a collection change, such as unswiped columns.
                var removedAnnotations = RemovedChildren.OfType<CalloutAnnotation>();
                foreach (var annotation in removedAnnotations)
                {
                    // Clearing the callout children puts each annotation back in its pristine
                    // state before it is reinserted.
                    annotation.Children.Clear();
                }
                
                // Reinserted children are appended at the end, not at their former index, so their
                // order among siblings can differ from before.
                var newSet = Drawing.Children.Except(AddedChildren).Concat(RemovedChildren).ToReadOnly();
                Drawing.Children.SetItems(newSet);
            }
        }

        protected override async Task OnApplyFinal(ICanvasList content)
        {
            // Note that we're keeping a reference to the media while switching scenes.
            // This means that we need to guard against disposing of still active media
            // in ApplyFinal. (If media is disposed of, then it can't be reapplied.)
            using (await AddedChildren.HoldMediaReference())
            {
                // Clear any annotations that return to their initial state after a collection change, such as unswiped columns.
                var addedAnnotations = AddedChildren.OfType<CalloutAnnotation>();
                foreach (var annotation in addedAnnotations)
                {
                    annotation.Children.Clear();
                }
                
                var newSet = Drawing.Children.Except(RemovedChildren).Concat(AddedChildren).ToReadOnly();
                Drawing.Children.SetItems(newSet);
            }
        }

        public IReadOnlyArray<CanvasDrawing> AddedChildren { get; }
        public IReadOnlyArray<CanvasDrawing> RemovedChildren { get; }
    }
}
