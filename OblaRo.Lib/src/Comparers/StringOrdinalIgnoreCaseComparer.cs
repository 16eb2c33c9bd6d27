
/*
 * Orders and equates strings ordinally, ignoring case, and exposes one shared default instance.
 */
namespace OblaRo.Comparers;

/// <summary>
/// Compares strings using .net's StringComparer.OrdinalIgnoreCase members.
/// </summary>
public class StringOrdinalIgnoreCaseComparer : IComparer<string?>, IEqualityComparer<string?>
{
    public static StringOrdinalIgnoreCaseComparer Default { get; } = new StringOrdinalIgnoreCaseComparer();

    public int Compare(string? x, string? y)
    {
        return StringComparer.OrdinalIgnoreCase.Compare(x, y);
    }

    public bool Equals(string? x, string? y)
    {
        return Compare(x, y) == 0;
    }

    public int GetHashCode(string? obj)
    {
        // Hashes the lowercased text so that strings differing only in case hash alike; null
        // hashes to -1, not 0.
        return obj?.ToLower().GetHashCode() ?? -1;
    }
}
