namespace OblaRo.Models;

/// <summary>
/// Flags of level-2 media, stored in their Flags field.
/// </summary>
[Flags]
public enum L2Flags
{
    None = 0,
}
