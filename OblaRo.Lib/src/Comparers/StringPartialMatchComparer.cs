namespace OblaRo.Comparers;

/// <summary>
/// Compares strings by the given criteria. The shared instances ignore case, as the database's
/// text comparisons do.
/// </summary>
public class StringPartialMatchComparer : StringPartialMatchComparerBase
{
    public static StringPartialMatchComparer IgnoreCase { get; } = new(PartialMatchCriteria.IgnoreCase);

    public static StringPartialMatchComparer XBeginsWithY { get; } = new(PartialMatchCriteria.XBeginsWithY | PartialMatchCriteria.IgnoreCase);

    public static StringPartialMatchComparer XContainsY { get; } = new(PartialMatchCriteria.XContainsY | PartialMatchCriteria.IgnoreCase);

    public StringPartialMatchComparer(PartialMatchCriteria partialMatchCriteria) : base(partialMatchCriteria) { }
}
