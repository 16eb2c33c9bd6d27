using OblaRo.Models;

namespace OblaRo.Data;

/// <summary>
/// Compares the primary key with a value, such as keys greater than 0.
/// </summary>
public sealed class PrimaryKeyInequalityFilter : IntegerInequalityRecordFilter
{
    public PrimaryKeyInequalityFilter(int value, ComparisonOperator op) : base("AutoId", op, value) { }

    public override IRecordFilter Clone() => new PrimaryKeyInequalityFilter(Value, Operator);

    public override bool TryGetRecordValue(IRecord record, out int recordValue)
    {
        recordValue = record.PrimaryKey;
        return true;
    }
}
