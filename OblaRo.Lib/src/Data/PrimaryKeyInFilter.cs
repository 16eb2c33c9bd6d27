using OblaRo.Models;

namespace OblaRo.Data;

/// <summary>
/// Passes the records whose primary key is one of the given keys; no keys pass no record.
/// </summary>
public sealed class PrimaryKeyInFilter : IntegerInRecordFilter
{
    public PrimaryKeyInFilter(params int[] primaryKeys) : base("AutoId", primaryKeys) { }

    public PrimaryKeyInFilter(IEnumerable<int> primaryKeys) : base("AutoId", primaryKeys) { }

    public override IRecordFilter Clone() => new PrimaryKeyInFilter(Values.ToArray());

    public override bool TryGetRecordValue(IRecord record, out int recordValue)
    {
        recordValue = record.PrimaryKey;
        return true;
    }
}
