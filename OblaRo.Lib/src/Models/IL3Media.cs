using OblaRo.Media;

namespace OblaRo.Models;

/// <summary>
/// Represents an L3 media record.
/// </summary>
public interface IL3Media : IParentMediaRecord, IChildMediaRecord
{
    /// <summary>
    /// Hides the base Parent so the L2 parent comes back typed as IL2Media.
    /// </summary>
    new IL2Media Parent { get; set; }
    /// <summary>
    /// Primary key of the parent L2 record.
    /// </summary>
    int L2Id { get; set; }
    string Filename { get; set; }
    L3Flags Flags { get; set; }
}
