using OblaRo.Collections;
using OblaRo.Spatial;

namespace OblaRo.Drawing.Annotations;

/// <summary>
/// Defines the base class for all annotation drawings.
/// </summary>
public abstract class AnnotationDrawingBase : AnnotatedDrawing, IAnnotationDrawing
{
    /// <summary>
    /// Creates a new annotation drawing.
    /// </summary>
    /// <param name="style">The style to utilize.</param>
    /// <param name="shape">The shape.</param>
    protected AnnotationDrawingBase(Style style, Shape shape = null) : base(style, shape ?? new Rectangle())
    {
    }

    /// <inheritdoc />
    public override bool CanHaveAnnotation(Annotation annotation) => base.CanHaveAnnotation(annotation) && annotation.CanHaveParentAnnotation;

    /// <inheritdoc />
    public virtual bool CanHaveParentAnnotation { get; } = true;

    /// <inheritdoc />
    public override bool CanHaveChildAnnotations { get; }
}

/// <summary>
/// Defines the event arguments for an event with one or more annotations.
/// </summary>
public class AnnotationEventArgs : ItemsEventArgs<Annotation>
{
    /// <summary>
    /// Creates new event arguments for a single item.
    /// </summary>
    /// <param name="item">The item this event has effected.</param>
    public AnnotationEventArgs(Annotation item) : base(item)
    {
    }

    /// <summary>
    /// Creates new event arguments for multiple items.
    /// </summary>
    /// <param name="items">The items this event has effected.</param>
    public AnnotationEventArgs(IReadOnlyArray<Annotation> items) : base(items)
    {
    }
}
