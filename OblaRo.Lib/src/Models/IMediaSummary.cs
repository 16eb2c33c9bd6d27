using OblaRo.Collections;

namespace OblaRo.Models;

/// <summary>
/// Represents statistical information about a case asset's media information and related
/// collections of media, including total duration and type counts.
/// </summary>
public interface IMediaSummary
{
    /// <summary>
    /// Gets a collection of information about each segment
    /// in the case asset.
    /// </summary>
    IReadOnlyArray<ISegmentSummary> Segments { get; }

    /// <summary>
    /// Gets a collection of information about each designation
    /// in the case asset.
    /// </summary>
    IReadOnlyArray<IDesignationSummary> Designations { get; }

    /// <summary>
    /// Gets a collection of information about each media that is
    /// linked to, whether in the case asset or externally.
    /// </summary>
    IReadOnlyArray<MediaDatabaseKey> LinkedMedia { get; }

    /// <summary>
    /// Gets a Dictionary containing the counts for each type of media
    /// in the case asset.
    /// </summary>
    IReadOnlyDictionary<MediaType, int> Counts { get; }

    /// <summary>
    /// Gets the total duration of all the media in the case asset.
    /// </summary>
    TimeSpan TotalDuration { get; }
}
