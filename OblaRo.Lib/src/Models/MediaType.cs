namespace OblaRo.Models;

/// <summary>
/// Member order fixes the underlying integer values, so new types belong at the end.
/// </summary>
public enum MediaType
{
    Unknown,
    /// <summary>
    /// No media type: what the lookups give for a type that is not media or a level that has none.
    /// </summary>
    None = Unknown,
    Document,
    Audiovisual,
    MediaScript,
    Page,
    AudiovisualSegment,
    MediaScene,
    Treatment,
    Clip,
    Deposition,
    Designation,
    Link,
    DesignationScript,
    DepositionSegment,
    DesignationScene,
    TimelineScript,
    TimelineScene,
}
