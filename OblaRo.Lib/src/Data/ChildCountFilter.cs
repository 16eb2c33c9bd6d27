using OblaRo.Models;

namespace OblaRo.Data;

/// <summary>
/// Compares the stored child count of parent records with a value.
/// </summary>
public sealed class ChildCountFilter : IntegerInequalityRecordFilter
{
    public ChildCountFilter(int count, ComparisonOperator op) : base("Children", op, count) { }

    public override IRecordFilter Clone() => new ChildCountFilter(Value, Operator);

    public override bool TryGetRecordValue(IRecord record, out int recordValue)
    {
        recordValue = (record as IParentRecordBase)?.ChildCount ?? 0;
        return record is IParentRecordBase;
    }
}
