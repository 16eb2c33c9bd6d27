namespace OblaRo.Comparers;

/// <summary>
/// Compares two Bates numbers.
/// </summary>
public class BatesComparer : StringOrdinalIgnoreCaseComparer
{
    /// <summary>
    /// Bates numbers are compared as ordinal, case-insensitive strings.
    /// </summary>
    public static BatesComparer Default { get; } = new BatesComparer();

    public BatesComparer()
    {
    }
}
