using OblaRo.Models;

namespace OblaRo.Data;

/// <summary>
/// Passes the record with the given primary key.
/// </summary>
public sealed class PrimaryKeyFilter : IntegerRecordFilter
{
    public PrimaryKeyFilter(int primaryKey) : base("AutoId", primaryKey) { }

    public override IRecordFilter Clone() => new PrimaryKeyFilter(Value);

    public override bool TryGetRecordValue(IRecord record, out int recordValue)
    {
        recordValue = record.PrimaryKey;
        return true;
    }
}
