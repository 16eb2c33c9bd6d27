/*
 * Defines the base change that can be applied in two directions: ApplyInitial puts content back to
 * the state before the change, and ApplyFinal to the state after it. Each direction runs a Before,
 * an On and an After hook on the same ICanvasList. The base hooks do nothing, and subclasses
 * override them, usually reading the live canvas in a Before hook and writing stored state in On.
 * The static Create overloads pick the concrete subclass from the argument types, so callers never
 * name a subclass. HasChanges stays false unless a subclass sets it, which lets callers skip empty
 * changes.
 */
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Drawing.Animation;
using OblaRo.Drawing.Effects;
using OblaRo.Spatial;

namespace OblaRo.Drawing
{
    /// <summary>
    /// Canvas changes support BeforeChange and AfterChange contexts to better accomodate properly ordered
    /// chaining of changes to the same item (to ensure that each change accounts for side effects, such as
    /// previous changes).
    /// </summary>
    public class CanvasChange
    {
        /// <summary>
        /// The hooks are awaited one after another, so an After override always sees what On wrote,
        /// and On sees what Before captured.
        /// </summary>
        public async Task ApplyInitial(ICanvasList content)
        {
            await BeforeApplyInitial(content);
            await OnApplyInitial(content);
            await AfterApplyInitial(content);
        }

        /// <summary>
        /// Uses the same Before, On, After sequence as ApplyInitial, so a subclass can use matching
        /// hooks to capture state for the opposite direction.
        /// </summary>
        public async Task ApplyFinal(ICanvasList content)
        {
            await BeforeApplyFinal(content);
            await OnApplyFinal(content);
            await AfterApplyFinal(content);
        }

        /// <summary>
        /// All six hooks return an already completed task, so a subclass overrides only the steps
        /// it needs, and an instance with no overrides, such as None, does nothing when applied.
        /// </summary>
        protected virtual Task BeforeApplyInitial(ICanvasList content)
        {
            return Task.CompletedTask;
        }

        protected virtual Task OnApplyInitial(ICanvasList content)
        {
            return Task.CompletedTask;
        }

        protected virtual Task AfterApplyInitial(ICanvasList content)
        {
            return Task.CompletedTask;
        }

        protected virtual Task BeforeApplyFinal(ICanvasList content)
        {
            return Task.CompletedTask;
        }

        protected virtual Task OnApplyFinal(ICanvasList content)
        {
            return Task.CompletedTask;
        }

        protected virtual Task AfterApplyFinal(ICanvasList content)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Accessor for an empty change.
        /// </summary>
        public static CanvasChange None { get; } = new CanvasChange();

        /// <summary>
        /// Wraps the arguments in a composite with the default order, so ApplyInitial runs them
        /// last to first. With no arguments the composite reports no changes.
        /// </summary>
        public static CanvasChange Create(params CanvasChange[] changes)
        {
            return new CanvasChanges(changes.ToReadOnly());
        }

        /// <summary>
        /// Passing true for the flag makes ApplyInitial run the changes in the same order as
        /// ApplyFinal instead of reversing them.
        /// </summary>
        public static CanvasChange Create(IEnumerable<CanvasChange> changes, bool doNotReverseOrderForApplyInitial = false)
        {
            return new CanvasChanges(changes.ToReadOnly(), doNotReverseOrderForApplyInitial);
        }

        /// <summary>
        /// Removes and adds whole sets of children of one parent. ApplyFinal takes out the removed
        /// children and appends the added ones, and ApplyInitial does the opposite.
        /// </summary>
        public static CanvasChange Create(IReadOnlyArray<CanvasDrawing> addedChildren, IReadOnlyArray<CanvasDrawing> removedChildren, CanvasDrawing parent)
        {
            return new DrawingChildCollectionChange(addedChildren, removedChildren, parent);
        }

        /// <summary>
        /// A null child on either side becomes an empty set, so a call with both children null
        /// gives a change whose HasChanges is false.
        /// </summary>
        public static CanvasChange Create(CanvasDrawing? addedChild, CanvasDrawing? removedChild, CanvasDrawing parent)
        {
            return new DrawingChildCollectionChange(addedChild, removedChild, parent);
        }

        /// <summary>
        /// True if this change has changes, false if there is nothing to change.
        /// </summary>
        public bool HasChanges { get; protected set; }

        /// <summary>
        /// Builds a change between two canvases, carrying the prior state of the removed canvas and
        /// an optional transition.
        /// </summary>
        public static CanvasChange Create(Canvas? added, Canvas? removed, DrawingState? removedPriorState, Transition? transition = null)
        {
            return new CanvasListChange(added, removed, removedPriorState, transition);
        }

        /// <summary>
        /// Example: added Canvas and removed null gives a canvas list change; added Canvas and
        /// removed a non-canvas drawing, or both null, gives a DrawingListChange on the given list.
        /// </summary>
        public static CanvasChange Create<T>(T? added, T? removed, DrawingState? removedPriorState, DrawingChildListBase<T> list, Transition? transition = null)
            where T : CanvasDrawing
        {
            // When at least one side is a canvas and the other is a canvas or null, this becomes a
            // canvas list change. The list argument is then ignored.
            if ((added is Canvas || removed is Canvas) && (added is null || added is Canvas) && (removed is null || removed is Canvas))
            {
                // The checks above guarantee that each side is either null or a Canvas, so these
                // casts lose nothing.
                return Create(added as Canvas, removed as Canvas, removedPriorState, transition);
            }

            // All other arguments fall through to a plain list change.
            return new DrawingListChange<T>(added, removed, removedPriorState, transition, list);
        }

        /// <summary>
        /// The drawing's current style is recorded as the final value, so call this after the style
        /// has been modified.
        /// </summary>
        public static CanvasChange CreateStyleChange(CanvasDrawing drawing, IDataObject? previousStyle)
        {
            return new DrawingStyleChange(drawing, previousStyle);
        }

        /// <summary>
        /// Any previous value left null is taken from the drawing's current state, so that part
        /// counts as unchanged and is rewritten to its current value.
        /// </summary>
        public static CanvasChange CreateLayoutChange(CanvasDrawing drawing, IDataObject? previousLayout, IDataObject? previousShape = null, IDataObject? previousStyle = null)
        {
            return new DrawingLayoutChange(drawing, previousLayout, previousShape, previousStyle);
        }

        public static CanvasChange CreateShapeChange(CanvasDrawing drawing, IDataObject? previousShape, IDataObject? previousLayout = null)
        {
            // Reuses the layout change with no previous style, so the style is treated as
            // unchanged.
            return new DrawingLayoutChange(drawing, previousLayout, previousShape, null);
        }

        public static CanvasChange CreateVisibilityChange(CanvasDrawing drawing, bool previousVisibility)
        {
            // The z-index is passed as null, so it counts as unchanged and only visibility can
            // make HasChanges true.
            return new DrawingPropertyChange(drawing, previousVisibility);
        }

        public static CanvasChange CreateZIndexChange(CanvasDrawing drawing, int previousZIndex)
        {
            // Visibility is passed as null, so only the z-index can make HasChanges true.
            return new DrawingPropertyChange(drawing, null, previousZIndex);
        }

        /// <summary>
        /// Builds a scene change: the active media element swap plus the earlier scene index and
        /// timeline position.
        /// </summary>
        public static CanvasChange Create(ScriptCanvas canvas, int previousSceneIndex, TimeSpan previousScenePosition, ScriptElement? addedMediaElement, ScriptElement? removedMediaElement, bool initialTextVisibility, IDataObject? previousMediaLayout, IDataObject? previousVideoLayout, IDataObject? previousTextLayout)
        {
            return new SceneChange(canvas, previousSceneIndex, previousScenePosition, addedMediaElement, removedMediaElement, initialTextVisibility, previousMediaLayout, previousVideoLayout, previousTextLayout);
        }

        public static CanvasChange Create(ScriptCanvas canvas, ScriptElement? addedMediaElement, ScriptElement? removedMediaElement, bool initialTextVisibility, IDataObject? previousMediaLayout, IDataObject? previousVideoLayout, IDataObject? previousTextLayout)
        {
            // Builds a media element change alone, without any scene index or position.
            return new ScriptActiveMediaElementChange(canvas, addedMediaElement, removedMediaElement, initialTextVisibility, previousMediaLayout, previousVideoLayout, previousTextLayout);
        }
    }
}
