using OblaRo.Models;

namespace OblaRo.Data;

/// <summary>
/// Passes the records of type <typeparamref name="TRecord"/> whose name begins with the value.
/// </summary>
public abstract class NameBeginsWithFilter<TRecord> : StringBeginsWithRecordFilter
    where TRecord : class, ICaseRecord
{
    protected NameBeginsWithFilter(string value) : base("Name", value) { }

    public override bool TryGetRecordValue(IRecord record, out string? recordValue)
    {
        recordValue = (record as TRecord)?.Name;
        return record is TRecord;
    }

    public override bool IsValidForSource(IRecordSource? source) => source?.IsSourceForType<TRecord>() == true;
}
