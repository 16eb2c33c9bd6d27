using OblaRo.Media;

namespace OblaRo.Models;

/// <summary>
/// Represents an L2 media record with a specified time location.
/// </summary>
/// <remarks>
/// L2 media include <see cref="ISceneRecord"/> and <see cref="ISegmentRecord"/>.
/// </remarks>
public interface IL2Media : IParentMediaRecord, IChildMediaRecord
{
    /// <summary>Gets / sets the Primary Key of the parent L1 media.</summary>
    int L1Id { get; set; }
    /// <summary>
    /// Bates number assigned to this L2 record; see IBatesNumberingService.
    /// </summary>
    string BatesNumber { get; set; }
    new string Filename { get; set; }
    string RelativePath { get; set; }
    L2Flags Flags { get; set; }
    /// <summary>
    /// Hides the base Parent so callers get the L1 parent typed as IL1Media.
    /// </summary>
    new IL1Media Parent { get; set; }

    /// <summary>
    /// WaitTime and WaitSeconds express one pause in two units, so 2.5 seconds is TimeSpan
    /// 00:00:02.5000000.
    /// </summary>
    TimeSpan WaitTime { get; set; }
    double WaitSeconds { get; set; }
}
