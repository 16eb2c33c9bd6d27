using OblaRo.Drawing.Annotations;
using OblaRo.Spatial;

namespace OblaRo.Drawing;

/// <summary>
/// A <see cref="CanvasDrawing"/> that can have <see cref="Annotation"/>s.
/// </summary>
public abstract class AnnotatedDrawing : CanvasDrawing
{
    /// <summary>
    /// Initializes a new instance of <see cref="AnnotatedDrawing"/>
    /// </summary>
    protected AnnotatedDrawing(Style? style)
        : base(style)
    {
    }

    /// <summary>
    /// Initializes a new instance of <see cref="AnnotatedDrawing"/>
    /// </summary>
    protected AnnotatedDrawing(Style? style, Shape? shape)
        : base(style, shape)
    {
    }

    /// <summary>
    /// Gets a value indicating whether this instance can have child annotations.
    /// </summary>
    public virtual bool CanHaveChildAnnotations { get; } = true;

    /// <summary>
    /// Gets a value indicating whether this <see cref="AnnotatedDrawing"/>
    /// can have the provided <paramref name="annotation"/>.
    /// </summary>
    public virtual bool CanHaveAnnotation(Annotation annotation)
    {
        // The annotation itself is ignored here; subclasses override to reject particular kinds.
        return CanHaveChildAnnotations;
    }

    /// <summary>
    /// Creates an <see cref="Annotation"/> of the specified type,
    /// filled with a copy of this drawing's media fill where applicable.
    /// </summary>
    /// <typeparam name="TAnnotation">
    /// The type of <see cref="Annotation"/> to create.
    /// </typeparam>
    public TAnnotation CreateChild<TAnnotation>()
        where TAnnotation : Annotation, new()
    {
        var child = new TAnnotation();

        // Only annotated annotations with a filled style inherit the fill; other annotation types
        // keep their own default style.
        if (child is AnnotatedAnnotation && child.Style is FilledStyle fs) {
            if (this.GetFill() is MediaBrush mb) {
                // A copy is assigned so the child does not share this drawing's brush instance.
                fs.Fill = mb.Clone(false);
            }
        }

        return child;
    }

    /// <inheritdoc />
    protected sealed override DrawingChildList CreateChildList()
    {
        // Child list is typed to support annotations
        return new AnnotationList(this);
    }

    /// <inheritdoc cref="CanvasDrawing.Children" />
    public new AnnotationList Children => (AnnotationList)base.Children;
}
