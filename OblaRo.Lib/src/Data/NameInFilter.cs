using OblaRo.Models;

namespace OblaRo.Data;

/// <summary>
/// Passes the records of type <typeparamref name="TRecord"/> whose name is one of the values.
/// </summary>
public abstract class NameInFilter<TRecord> : StringInRecordFilter
    where TRecord : class, ICaseRecord
{
    protected NameInFilter(params string?[] values) : base("Name", values) { }

    public override bool TryGetRecordValue(IRecord record, out string? recordValue)
    {
        recordValue = (record as TRecord)?.Name;
        return record is TRecord;
    }

    public override bool IsValidForSource(IRecordSource? source) => source?.IsSourceForType<TRecord>() == true;
}
