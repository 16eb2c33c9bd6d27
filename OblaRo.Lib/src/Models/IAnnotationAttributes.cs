/*
 * Annotation attributes: pane lock flag and shared treatment and clip IDs.
 */
using OblaRo.Collections;

namespace OblaRo.Models;

public interface IAnnotationAttributes : IMediaAttributes
{
    bool IsPaneContentLocked { get; set; }
    DatabaseId[] SharedTreatments { get; set; }
    DatabaseId[] SharedClips { get; set; }
}
