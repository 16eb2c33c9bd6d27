/*
 * Base for filters that keep records whose string field contains Value: the provider builds the
 * query expression, while IsValueMatch checks one value in memory.
 */
namespace OblaRo.Data;
using OblaRo.Comparers;

public abstract class StringContainsRecordFilter : RecordFilterBase<string?>
{
    protected StringContainsRecordFilter(string fieldName, string? value)
        : base(fieldName, value)
    {
    }

    public override string ToDataExpression(IDataExpressionProvider exp)
    {
        return exp.FilterTextContains(FieldName, Value);
    }

    public override bool IsValueMatch(string? recordValue)
    {
        // A match is a zero result from the overridable Comparer; a null or empty Value is
        // reported below as excluding all records.
        return Comparer.Compare(recordValue, Value) == 0;
    }

    public virtual IComparer<string?> Comparer
    {
        get { return StringPartialMatchComparer.XContainsY; }
    }

    public override bool ExcludesAllRecords
    {
        get { return string.IsNullOrEmpty(Value); }
    }
}
