using OblaRo.Models;

namespace OblaRo.Data;

/// <summary>
/// Passes the records whose primary key lies between begin and end, both included.
/// </summary>
public sealed class PrimaryKeyRangeFilter : IntegerRangeRecordFilter
{
    public PrimaryKeyRangeFilter(int begin, int end) : base("AutoId", begin, end) { }

    public override IRecordFilter Clone() => new PrimaryKeyRangeFilter(Min, Max);

    public override bool TryGetRecordValue(IRecord record, out int recordValue)
    {
        recordValue = record.PrimaryKey;
        return true;
    }

    public override string ToDataExpression(IDataExpressionProvider exp)
        => ExcludesAllRecords ? "0=1" : exp.FilterNumericBetween(FieldName, new RangeI(Min, Max));
}
