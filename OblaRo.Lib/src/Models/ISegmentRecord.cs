using OblaRo.Media;

namespace OblaRo.Models;

/// <summary>
/// Represents an audiovisual segment that may be
/// manually editable.
/// </summary>
public interface ISegmentRecord
    : IL2MediaWithFile,
    IAnnotateableRecord,
    IMediaSourceRecord,
    IMediaRecordWithFile<IAudiovisualFile>,
    IHasDuration,
    IHasLimit
{
    /// <summary>
    /// Redeclared so the Filename members inherited through several interfaces resolve to one
    /// property.
    /// </summary>
    new string Filename { get; set; }
}
