namespace OblaRo.Models;

/// <summary>
/// Flags of level-4 media, stored in their Flags field.
/// </summary>
[Flags]
public enum L4Flags
{
    None = 0,
}
