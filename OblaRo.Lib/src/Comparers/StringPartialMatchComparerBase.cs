/*
 * Both strings are normalized by the same criteria, and any enabled containment or prefix test
 * that holds makes them equal; otherwise their normalized forms are ordered ordinally.
 */
namespace OblaRo.Comparers;

/// <summary>
/// Compares strings by the given criteria: case and punctuation may be ignored, and one string
/// containing or beginning with the other may count as a match.
/// </summary>
public abstract class StringPartialMatchComparerBase : IPartialMatchComparer<string>
{
    protected StringPartialMatchComparerBase(PartialMatchCriteria partialMatchCriteria)
    {
        PartialMatchCriteria = partialMatchCriteria;
    }

    public PartialMatchCriteria PartialMatchCriteria { get; }

    public virtual int Compare(string? x, string? y)
    {
        // Null sorts before any string and equals only null: (null, "a") gives -1, and ("a", null)
        // gives 1.
        if (x is null || y is null)
        {
            return x is null ? (y is null ? 0 : -1) : 1;
        }

        var criteria = PartialMatchCriteria;
        var nx = Normalize(x, criteria);
        var ny = Normalize(y, criteria);

        // Each test runs on normalized text, so under IgnoreCase with XBeginsWithY, "Smith"
        // against "SMI" gives 0; an empty normalized y matches any x under XContainsY.
        if ((criteria.HasFlag(PartialMatchCriteria.XContainsY) && nx.Contains(ny))
            || (criteria.HasFlag(PartialMatchCriteria.YContainsX) && ny.Contains(nx))
            || (criteria.HasFlag(PartialMatchCriteria.XBeginsWithY) && nx.StartsWith(ny, StringComparison.Ordinal))
            || (criteria.HasFlag(PartialMatchCriteria.YBeginsWithX) && ny.StartsWith(nx, StringComparison.Ordinal)))
        {
            return 0;
        }

        return string.CompareOrdinal(nx, ny);
    }

    private static string Normalize(string s, PartialMatchCriteria criteria)
    {
        if ((criteria & PartialMatchCriteria.IgnorePunctuation) == PartialMatchCriteria.IgnorePunctuation)
        {
            // Spaces are dropped as well, so "A-1 b" becomes "A1b".
            s = new string(s.Where(char.IsLetterOrDigit).ToArray());
        }

        return criteria.HasFlag(PartialMatchCriteria.IgnoreCase) ? s.ToUpperInvariant() : s;
    }
}
