namespace OblaRo.Models;

/// <summary>
/// Member order fixes the underlying integer values, so new types belong at the end.
/// </summary>
public enum MediaType
{
    Unknown,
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
