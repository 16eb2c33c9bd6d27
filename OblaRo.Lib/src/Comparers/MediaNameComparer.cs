namespace OblaRo.Comparers;

/// <summary>
/// Compares two media names.
/// </summary>
public class MediaNameComparer : StringOrdinalIgnoreCaseComparer
{
    /// <summary>
    /// Media names are compared as ordinal, case-insensitive strings, as Bates numbers are.
    /// </summary>
    public static MediaNameComparer Default { get; } = new MediaNameComparer();

    public MediaNameComparer()
    {
    }
}
