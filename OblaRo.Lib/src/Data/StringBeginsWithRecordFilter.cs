/*
 * Base for filters that keep records whose string field begins with Value: the provider turns it
 * into a query expression, while IsValueMatch tests one value in memory.
 */
namespace OblaRo.Data;
using OblaRo.Comparers;

public abstract class StringBeginsWithRecordFilter : RecordFilterBase<string?>
{
    protected StringBeginsWithRecordFilter(string fieldName, string? value)
        : base(fieldName, value)
    {
    }

    public override string ToDataExpression(IDataExpressionProvider exp)
    {
        return exp.FilterTextBeginsWith(FieldName, Value);
    }

    public override bool IsValueMatch(string? recordValue)
    {
        // A match is a zero result from the overridable Comparer, so subclasses can change the
        // matching rule by overriding it.
        return Comparer.Compare(recordValue, Value) == 0;
    }

    public virtual IComparer<string?> Comparer
    {
        get { return StringPartialMatchComparer.XBeginsWithY; }
    }

    public override bool ExcludesAllRecords
    {
        get { return string.IsNullOrEmpty(Value); }
    }
}
