namespace OblaRo.Models;

/// <summary>
/// Defines fields that represent a media item's name.
/// </summary>
[Flags] // Per usage context as a collection, nuance as a single scalar is secondary
public enum MediaLabelField
{
    None = 0,
    /// <summary>
    /// Bit 0 is unused; Barcode starts at 2.
    /// </summary>
    Barcode = 1 << 1, // 00000010
    Name = 1 << 2, // 00000100
    DisplayOrder = 1 << 3, // 00001000
    Exhibit = 1 << 4, // 00010000
    Filename = 1 << 5, // 00100000
    BatesNumber = 1 << 6, // 01000000
}
