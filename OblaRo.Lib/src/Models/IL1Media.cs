using OblaRo.Collections;
using OblaRo.Data;
using IRepositoryReadContext = OblaRo.Services.IRepositoryReadContext;

namespace OblaRo.Models;

/// <summary>
/// Represents an L1 media record.
/// </summary>
public interface IL1Media : IParentMediaRecord
{
    /// <summary>Asynchronously loads and returns the L1's direct children.</summary>
    /// <param name="repo">The repository.</param>
    /// <param name="doNotUseChildCollection">
    /// If true, the returned children will not be added, or will not be added,
    /// to this instance's in-memory child collection.
    /// Otherwise, the returned children be added, or will already
    /// been added, to this instance's in-memory child collections.
    /// </param>
    /// <returns>A read-only array containing all direct children.</returns>
    Task<IReadOnlyArray<IL2Media>> GetChildren(IRepositoryReadContext repo, bool doNotUseChildCollection = false);

    /// <summary>
    /// The media's unique identifier within the case.
    /// </summary>
    string Id { get; set; }

    /// <summary>
    /// Identifier used to associate the record with a Source object.
    /// </summary>
    string Filename { get; set; }

    /// <summary>
    /// Path of the media file, relative to a case folder, kept alongside Filename.
    /// </summary>
    string RelativePath { get; set; }
    /// <summary>
    /// Where the record was registered from; stored as given.
    /// </summary>
    string RegisteredFrom { get; set; }
    /// <summary>
    /// Mirrors the IsHidden bit of Flags, so setting one should keep the other in step.
    /// </summary>
    bool IsHidden { get; set; }
    /// <summary>
    /// Bit set per L1Flags; IsHidden is bit 0 and IsFileShared is bit 3.
    /// </summary>
    L1Flags Flags { get; set; }
}
