namespace OblaRo.Models;

/// <summary>
/// Flags of level-3 media, stored in their Flags field.
/// </summary>
[Flags]
public enum L3Flags
{
    None = 0,
}
