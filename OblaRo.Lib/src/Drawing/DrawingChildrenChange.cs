/*
 * A reversible change to one parent drawing's child list, recorded as the children added and the
 * children removed. OnApplyInitial rebuilds the earlier list by dropping the added children and
 * putting the removed ones back, and OnApplyFinal does the reverse. Each direction holds media
 * references to the children it reinserts while it clears the children of any callout annotations
 * among them and rewrites the list.
 */
using System.Linq;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Drawing.Annotations;
using OblaRo.Extensions;

namespace OblaRo.Drawing {
    public class DrawingChildrenChange : DrawingChange {
        public DrawingChildrenChange(CanvasDrawing addedChild, CanvasDrawing removedChild, CanvasDrawing parent) : this(addedChild.AsReadOnlyArrayOf(true), removedChild.AsReadOnlyArrayOf(true), parent) { }

        public DrawingChildrenChange(IReadOnlyArray<CanvasDrawing> addedChildren, IReadOnlyArray<CanvasDrawing> removedChildren, CanvasDrawing parent) : base(parent) {
            this.AddedChildren = addedChildren ?? ReadOnlyArray<CanvasDrawing>.Empty;
            this.RemovedChildren = removedChildren ?? ReadOnlyArray<CanvasDrawing>.Empty;
            // HasChanges is false only when both lists are empty, which the null-to-empty handling
            // above guarantees for a pair of nulls.
            this.HasChanges = this.AddedChildren.Count > 0 || this.RemovedChildren.Count > 0;
        }

        protected override async Task OnApplyInitial(ICanvasList content) {
            using(await DrawingExtensions.HoldMediaReference(this.RemovedChildren)) {
                foreach(CalloutAnnotation removedCallout in this.RemovedChildren.OfType<CalloutAnnotation>()) removedCallout.Children.Clear();
                // Reinserted children go to the end, and Except drops duplicates. For example,
                // children [A,B] with B added and C removed become [A,C].
                this.Drawing.Children.SetItems(this.Drawing.Children.Except(this.AddedChildren).Concat(this.RemovedChildren).ToReadOnly());
            }
        }

        protected override async Task OnApplyFinal(ICanvasList content) {
            using(await DrawingExtensions.HoldMediaReference(this.AddedChildren)) {
                foreach(CalloutAnnotation addedCallout in this.AddedChildren.OfType<CalloutAnnotation>()) addedCallout.Children.Clear();
                this.Drawing.Children.SetItems(this.Drawing.Children.Except(this.RemovedChildren).Concat(this.AddedChildren).ToReadOnly());
            }
        }

        public IReadOnlyArray<CanvasDrawing> AddedChildren { get; }
        public IReadOnlyArray<CanvasDrawing> RemovedChildren { get; }
    }
}
