namespace OblaRo.Models;

/// <summary>
/// Flags shared by media of every level, stored in their Flags field beside the level's own flags.
/// </summary>
[Flags]
public enum MediaFlags
{
    None = 0,

    /// <summary>
    /// Media that stands in for others and has no content of its own; searches leave it out.
    /// </summary>
    Virtual = 1 << 4,
}
