using OblaRo.Collections;
using OblaRo.Spatial;

namespace OblaRo.Drawing.Annotations;

/// <summary>
/// Defines the base class for an annotation that can have its own collections of annotations.
/// </summary>
/// <inheritdoc />
public abstract class AnnotatedAnnotation(Style style, Shape shape) : Annotation(style, shape)
{
    /// <inheritdoc />
    public override void CopyTo(CanvasDrawing destination, bool doNotIncludeChildren, bool doNotCopyMedia, bool copyPlatformInstanceReference, bool deepCopy)
    {
        // Children, media and identity are copied by the base before this flag so the destination
        // ends in the same state as the source.
        base.CopyTo(destination, doNotIncludeChildren, doNotCopyMedia, copyPlatformInstanceReference, deepCopy);

        if (destination is AnnotatedAnnotation annotatedDestination)
        {
            annotatedDestination.IsSyncingAnnotationsWithMedia = IsSyncingAnnotationsWithMedia;
        }
    }

    /// <summary>
    /// Gets whether the annotation's children should have the same state as the parent (mainly used for in/out media framing).
    /// </summary>
    public bool IsSyncingAnnotationsWithMedia
    {
        get => _isSyncingAnnotationsWithMedia;
        // Assignment goes through Notifier so binding observers see changes to the syncing flag.
        set => Notifier.SetProperty(ref _isSyncingAnnotationsWithMedia, value, nameof(IsSyncingAnnotationsWithMedia));
    }
    bool _isSyncingAnnotationsWithMedia;
}
