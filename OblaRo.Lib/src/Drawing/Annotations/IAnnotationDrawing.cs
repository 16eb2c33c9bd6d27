namespace OblaRo.Drawing.Annotations;

/// <summary>
/// A drawing that takes part in annotating: it may be drawn on other annotations and may carry
/// annotations of its own.
/// </summary>
public interface IAnnotationDrawing : ICanvasDrawing
{
    /// <summary>
    /// Whether this drawing may be placed on another annotation.
    /// </summary>
    bool CanHaveParentAnnotation { get; }

    /// <summary>
    /// Whether annotations may be placed on this drawing.
    /// </summary>
    bool CanHaveChildAnnotations { get; }

    /// <summary>
    /// Whether <paramref name="annotation"/> may be placed on this drawing.
    /// </summary>
    bool CanHaveAnnotation(Annotation annotation);
}
