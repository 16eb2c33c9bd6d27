using OblaRo.Collections;
using OblaRo.Drawing.Effects;
using OblaRo.Extensions;
using OblaRo.Spatial;

namespace OblaRo.Drawing.Annotations;

/// <summary>
/// Defines the base class for a <see cref="Drawing.Style"/>-specialized <see cref="Annotation"/>.
/// </summary>
/// <typeparam name="TSelf">The type that would now derive from this.</typeparam>
/// <typeparam name="TStyle">The style to create.</typeparam>
/// <typeparam name="TDefaultShape">The default shape type.</typeparam>
public abstract class Annotation<TSelf, TStyle, TDefaultShape> : Annotation<TSelf, TDefaultShape>
    where TSelf : Annotation<TSelf, TStyle, TDefaultShape>, new()
    where TStyle : Style, new()
    where TDefaultShape : Shape, new()
{
    /// <summary>
    /// Creates a new annotation.
    /// </summary>
    protected Annotation() : this(new TDefaultShape())
    {
    }

    /// <summary>
    /// Creates a new annotation.
    /// </summary>
    /// <param name="points">The points of the default shape.</param>
    protected Annotation(IReadOnlyArray<Point> points) : base(new TStyle(), Shape.Create<TDefaultShape>(points))
    {
    }

    /// <summary>
    /// Creates a new annotation.
    /// </summary>
    /// <param name="shape">The custom shape to utilize.</param>
    protected Annotation(Shape shape) : base(new TStyle(), shape)
    {
    }

    /// <summary>
    /// Creates a new annotation.
    /// </summary>
    /// <param name="shape">The custom rectangle.</param>
    protected Annotation(TDefaultShape shape) : base(new TStyle(), shape)
    {
    }

    /// <summary>
    /// Gets the style being used for the annotation.
    /// </summary>
    public new TStyle Style => (TStyle)base.Style;
}

/// <summary>
/// Defines the base class for a <see cref="Spatial.Shape"/>-specialized <see cref="Annotation"/>.
/// </summary>
/// <typeparam name="TSelf">The type that will be created by this class.</typeparam>
/// <typeparam name="TDefaultShape">The default shape to default to.</typeparam>
public abstract class Annotation<TSelf, TDefaultShape> : Annotation<TSelf>
    where TSelf : Annotation<TSelf, TDefaultShape>, new()
    where TDefaultShape : Shape, new()
{
    /// <summary>
    /// Creates a new annotation.
    /// </summary>
    /// <param name="style">The style to utilize.</param>
    protected Annotation(Style style) : this(style, new TDefaultShape())
    {
    }

    /// <summary>
    /// Creates a new annotation.
    /// </summary>
    /// <param name="style">The style to utilize.</param>
    /// <param name="points">The points of the default shape.</param>
    protected Annotation(Style style, IReadOnlyArray<Point> points)
        : base(style, Shape.Create<TDefaultShape>(points))
    {
    }

    /// <summary>
    /// Creates a new annotation.
    /// </summary>
    /// <param name="style">The style to utilize.</param>
    /// <param name="shape">The custom shape to utilize.</param>
    protected Annotation(Style style, Shape shape) : base(style, shape)
    {
    }

    /// <summary>
    /// Creates a new annotation.
    /// </summary>
    /// <param name="style">The style to utilize.</param>
    /// <param name="shape">The custom rectangle.</param>
    protected Annotation(Style style, TDefaultShape shape) : base(style, shape)
    {
    }

    /// <summary>
    /// The annotation takes shapes of its default shape's kind.
    /// </summary>
    public override bool CanHaveShape(Shape shape) => shape is TDefaultShape;
}

/// <summary>
/// Defines the base class for a <see cref="Drawing.Style"/>-specialized <see cref="Annotation"/>.
/// </summary>
/// <param name="style">The style to utilize.</param>
/// <param name="shape">The shape to utilize, can be <c>null</c>.</param>
/// <typeparam name="TSelf">The type that will be created by this class.</typeparam>
public abstract class Annotation<TSelf>(Style style, Shape shape) : Annotation(style, shape)
    where TSelf : Annotation<TSelf>, new()
{
    /// <inheritdoc />
    public override CanvasDrawing CloneEmpty() => new TSelf();
}

/// <summary>
/// Defines the base class for all annotations that can be drawn onto annotations or media.
/// </summary>
public abstract class Annotation : AnnotationDrawingBase, IAnnotation
{
    /// <summary>
    /// Creates a new annotation.
    /// </summary>
    /// <param name="style">The style to utilize.</param>
    /// <param name="shape">The shape to utilize, defaults to a zero size rectangle.</param>
    protected Annotation(Style style, Shape shape = null) : base(style, shape)
    {
        // Default the display name to the type name and how to be interacted with
        var displayName = GetType().Name;
        // A class named "ArrowAnnotation" shows as "Arrow"; a name without the suffix is used
        // unchanged.
        if (displayName.EndsWith("Annotation"))
        {
            displayName = displayName[..^"Annotation".Length];
        }

        // Every annotation starts movable, selectable and draggable; subclasses that must stay
        // fixed turn these off after construction.
        CanUserArrange = true;
        CanUserSelect = true;
        CanUserDrag = true;
        DisplayName = displayName;

        // Create the media effect collection
        MediaEffectsInternal = new MediaEffectList(this);
    }

    /// <inheritdoc />
    public override void CopyTo(
        CanvasDrawing destination,
        bool doNotIncludeChildren,
        bool doNotCopyMedia,
        bool copyPlatformInstanceReference,
        bool deepCopy)
    {
        base.CopyTo(destination, doNotIncludeChildren, doNotCopyMedia, copyPlatformInstanceReference, deepCopy);
        if (destination is Annotation annotation)
        {
            // With deepCopy each effect is cloned, so the copy owns separate instances; otherwise
            // both annotations share the same effect objects, and adding them to the destination
            // list rewrites their OwnerId to the destination's id.
            annotation.MediaEffects.SetItems(
                deepCopy ? MediaEffects.ReadOnly.SelectClonesToReadOnly(true) : MediaEffects.ReadOnly);
        }
    }

    /// <inheritdoc />
    public override bool IsEquivalent(object other, Tolerance tolerance)
    {
        // The base comparison runs first, then annotations also need the same Id, so a clone with
        // a newly assigned id is not equivalent to its source.
        if (!base.IsEquivalent(other, tolerance))
        {
            return false;
        }

        // All the id's are the same
        if (other is not Annotation otherAnnotation)
        {
            return false;
        }

        return Id == otherAnnotation.Id;
    }

    /// <inheritdoc />
    protected sealed override void BindParent(CanvasDrawing parent)
    {
        // Annotations may only be parented by annotated drawings; any other parent type fails the
        // guard before binding.
        Guard.IsOfType<AnnotatedDrawing>(parent, nameof(parent));
        BindParent((AnnotatedDrawing)parent);
    }

    /// <inheritdoc />
    protected sealed override void UnbindParent(CanvasDrawing parent)
    {
        Guard.IsOfType<AnnotatedDrawing>(parent, nameof(parent));
        UnbindParent((AnnotatedDrawing)parent);
    }

    /// <summary>
    /// Is triggered when a new parent has been assigned.
    /// </summary>
    /// <param name="parent">The parent.</param>
    protected virtual void BindParent(AnnotatedDrawing parent)
    {
        base.BindParent(parent);
    }

    /// <summary>
    /// Is triggered when a parent should be unbound.
    /// </summary>
    /// <param name="parent">The parent.</param>
    protected virtual void UnbindParent(AnnotatedDrawing parent)
    {
        base.UnbindParent(parent);
    }

    /// <inheritdoc />
    protected override void OnShapeChanging()
    {
        // The base runs first so the new shape is in place before the permissions are read from
        // it.
        base.OnShapeChanging();
        var shape = Shape;
        // Resizing is offered only for rectangular shapes and vertex editing only for lines and
        // freeform shapes, and neither when the annotation is not interactive.
        CanUserResize = IsInteractive && shape.IsRectangular;
        CanUserEditVertices = IsInteractive && shape is Line or FreeformShape;
    }

    /// <summary>
    /// Gets or sets the media effects being used.
    /// </summary>
    MediaEffectList MediaEffectsInternal { get; set; }

    class MediaEffectList : ObservableList<Effect>
    {
        public MediaEffectList(Annotation owner)
        {
            Owner = owner;
        }

        protected override void OnCollectionChanged(ICollectionChanges<Effect> changes)
        {
            // Set the owner of all effects added to the collection
            foreach (var element in changes.Added)
            {
                // Every effect added to this list is stamped with the owning annotation's id,
                // overwriting any previous owner, before observers are notified.
                element.OwnerId = Owner.Id;
            }

            base.OnCollectionChanged(changes);
        }

        public Annotation Owner { get; }
    }

    /// <summary>
    /// Gets the parent that this annotation has been added to.
    /// </summary>
    public new AnnotatedDrawing Parent
    {
        get
        {
            var baseParent = base.Parent;
            if (baseParent == null)
            {
                return null;
            }

            // A non-null parent that is not an annotated drawing fails the guard rather than being
            // returned as null.
            Guard.IsOfType<AnnotatedDrawing>(baseParent, "parent");
            return (AnnotatedDrawing)baseParent;
        }
        set => base.Parent = value;
    }

    /// <summary>
    /// Gets the effects currently being applied to the drawing.
    /// </summary>
    public IObservableList<Effect> MediaEffects => MediaEffectsInternal;

    /// <summary>
    /// Whether the annotation can take <paramref name="shape"/>: a shape of the kind it has.
    /// </summary>
    public virtual bool CanHaveShape(Shape shape) => Shape?.GetType().IsInstanceOfType(shape) == true;
}
