namespace OblaRo.Models;

/// <summary>
/// Represents condensed/summary information about a <see cref="SegmentRecord"/> or
/// <see cref="DepositionSegmentRecord"/>.
/// </summary>
public interface ISegmentSummary : IComparable<ISegmentSummary>
{
    /// <summary>
    /// Gets the segment's case ID, barcode, and media type.
    /// </summary>
    MediaDatabaseKey Key { get; }

    /// <summary>
    /// Gets the segment's relative path to its file, relative to the
    /// case media folder.
    /// </summary>
    string RelativePath { get; }

    /// <summary>
    /// Gets the segment's total duration from beginning to end.
    /// </summary>
    TimeSpan Duration { get; }
}
