/*
 * Matches records of one type by their Name field against a single string. Records of other types
 * fail, and only sources for that type are valid.
 */
using OblaRo.Comparers;
using OblaRo.Models;

namespace OblaRo.Data;

/// <summary>
/// Passes the records of type <typeparamref name="TRecord"/> whose name equals the value.
/// </summary>
public abstract class NameFilter<TRecord> : StringRecordFilter
    where TRecord : class, ICaseRecord
{
    protected NameFilter(string value, bool ignoreCase = true) : base("Name", value)
    {
        IgnoreCase = ignoreCase;
    }

    public bool IgnoreCase { get; }

    /// <summary>
    /// When case is ignored the base comparer is kept; otherwise an exact-match comparer is used.
    /// </summary>
    public override IComparer<string?> Comparer => IgnoreCase ? base.Comparer : new StringPartialMatchComparer(PartialMatchCriteria.Exact);

    public override bool TryGetRecordValue(IRecord record, out string? recordValue)
    {
        recordValue = (record as TRecord)?.Name;
        return record is TRecord;
    }

    public override bool IsValidForSource(IRecordSource? source) => source?.IsSourceForType<TRecord>() == true;
}
