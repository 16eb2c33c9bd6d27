namespace OblaRo.Models;

/// <summary>
/// Represents a type with a time property used to locate and display the type within a script.
/// </summary>
public interface IL4Media : IChildMediaRecord
{
    /// <summary>
    /// Hides the base Parent so the L3 parent comes back typed as IL3Media.
    /// </summary>
    new IL3Media Parent { get; set; }
    int L3Id { get; set; }
    /// <summary>
    /// Start in seconds and StartTime as a TimeSpan are two forms of one time location.
    /// </summary>
    double Start { get; set; }
    TimeSpan StartTime { get; set; }
    /// <summary>
    /// PgLn is the packed integer form of PageLine; both describe one transcript location.
    /// </summary>
    int PgLn { get; set; }
    PageLine PageLine { get; set; }
    L4Flags Flags { get; set; }
}
