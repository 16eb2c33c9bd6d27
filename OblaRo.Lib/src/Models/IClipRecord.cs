namespace OblaRo.Models;

/// <summary>
/// An annotated stretch of an audiovisual segment, bounded by its limit.
/// </summary>
public interface IClipRecord : IAnnotationRecord, IHasLimit
{
    /// <summary>
    /// The clip's time within its segment; without its own limit, the whole segment from zero.
    /// </summary>
    TimeRange TimeRange { get; }
}
