using OblaRo.Extensions;
using OblaRo.Spatial;

namespace OblaRo.Drawing.Annotations;

/// <summary>
/// Defines a default annotation drawing.
/// </summary>
public class AnnotationDrawing : AnnotationDrawingBase, IHasOwner<Annotation>
{
    bool _isInteractionIgnored;
    /// <summary>
    /// Creates a new annotation drawing.
    /// </summary>
    /// <param name="canHaveChildAnnotations">Whether child annotations are allowed.</param>
    /// <param name="owner">The owner.</param>
    public AnnotationDrawing(bool canHaveChildAnnotations, Annotation owner) : base(new FilledStyle(), null)
    {
        // Owner must not be null; its display name is read right away.
        CanHaveChildAnnotations = canHaveChildAnnotations;
        Owner = owner;
        DisplayName = Owner.DisplayName;
    }

    /// <summary>
    /// Creates a new annotation drawing.
    /// </summary>
    /// <param name="shape">The shape.</param>
    /// <param name="canHaveChildAnnotations">Whether child annotations are allowed.</param>
    /// <param name="owner">The owner.</param>
    public AnnotationDrawing(Shape shape, bool canHaveChildAnnotations, Annotation owner) : base(new FilledStyle(), shape)
    {
        CanHaveChildAnnotations = canHaveChildAnnotations;
        Owner = owner;
        DisplayName = Owner.DisplayName;
    }

    /// <inheritdoc />
    public override CanvasDrawing Clone(bool assignNewId, bool doNotIncludeChildren, bool doNotIncludeMedia, bool deepCopy) =>
        Clone(Owner, assignNewId, doNotIncludeChildren, doNotIncludeMedia, deepCopy);

    /// <summary>
    /// Clones this drawing.
    /// </summary>
    /// <param name="newOwner">The new owner.</param>
    /// <param name="assignNewId">Whether the id should be reassigned.</param>
    /// <param name="doNotIncludeChildren">Whether to exclude the children when cloning.</param>
    /// <param name="doNotIncludeMedia">Whether to exclude the media when cloning.</param>
    /// <param name="deepCopy">Whether all streams and extra media properties should be cloned as well.</param>
    public CanvasDrawing Clone(Annotation newOwner, bool assignNewId, bool doNotIncludeChildren, bool doNotIncludeMedia, bool deepCopy)
    {
        // The clone is bound to the given owner, not necessarily this one, which lets a cloned
        // annotation take its drawing along.
        var clone = new AnnotationDrawing(CanHaveChildAnnotations, newOwner);
        // The platform instance reference is never copied, so the clone always gets its own
        // platform instance.
        CopyTo(clone, doNotIncludeChildren, doNotIncludeMedia, false, deepCopy);
        if (assignNewId)
        {
            clone.SetNewId();
        }

        return clone;
    }

    /// <inheritdoc />
    public override bool CanHaveAnnotation(Annotation annotation) => CanHaveChildAnnotations && Owner.CanHaveAnnotation(annotation);

    /// <inheritdoc />
    public override CanvasDrawing CloneEmpty() => new AnnotationDrawing(CanHaveChildAnnotations, Owner);

    /// <inheritdoc />
    protected override void UpdateHitMode()
    {
        // Ignored interaction overrides every other hit test setting, making the drawing invisible
        // to pointer hits.
        if (IsInteractionIgnored)
        {
            HitMode = HittablePart.None;
            return;
        }

        base.UpdateHitMode();
    }

    /// <inheritdoc />
    public override string ToString() => this.ToDiagnostic($"O={Owner}; P={Parent}; C={ChildCount}");

    /// <inheritdoc />
    public override Extent ConstraintBounds => IsConstrainedToLayoutBounds ? Owner.Transforms.LayoutBounds : Extent.Max;

    /// <inheritdoc />
    public Annotation Owner { get; }

    /// <inheritdoc />
    object IHasOwner.Owner => Owner;

    /// <summary>
    /// Gets or sets whether to completely ignore all user interaction for this drawing.
    /// </summary>
    /// <remarks>This is used sometimes for in/out annotations and tracking points which are not draggable by users.</remarks>
    public bool IsInteractionIgnored
    {
        get => _isInteractionIgnored;
        set
        {
            // SetProperty returns true here when nothing needs doing, so the hit mode and
            // notification below run only on a real change.
            if (Notifier.SetProperty(ref _isInteractionIgnored, value, out _, true))
            {
                return;
            }

            // The hit mode is recomputed before the change is announced so listeners already see
            // the new hit behaviour.
            UpdateHitMode();
            OnPropertyChanged();
        }
    }

    /// <inheritdoc />
    public sealed override bool CanHaveChildAnnotations { get; }

    /// <inheritdoc />
    public new FilledStyle Style => (FilledStyle)base.Style;
}
