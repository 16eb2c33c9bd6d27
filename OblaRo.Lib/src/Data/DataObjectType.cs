namespace OblaRo.Data;

/// <summary>
/// Indicates the use of a data model during serialization and deserialization.</para>
/// </summary>

public enum DataObjectType
{
    /// <summary>
    /// Unknown is 0 so that unset values are caught. The numbers may be stored in serialized data,
    /// so existing values must stay unchanged.
    /// </summary>
    Unknown = 0,
    ActivityDetails = 1,
    Brush = 2,
    Drawing = 3,
    Effect = 4,
    Highlighter = 5,
    Layout = 6,
    MediaAttributes = 7,
    Record = 8,
    Settings = 9,
    Shape = 10,
    Stroke = 11,
    Style = 12,
    Transition = 13,
    Treatment = 14,
    Viewport = 15,
    Workspace = 16,
}
