/*
 * Base for filters that keep records whose string field matches any of several values, through a
 * provider expression or an in-memory check with an overridable comparer.
 */
namespace OblaRo.Data;
using OblaRo.Comparers;

public abstract class StringInRecordFilter : RecordFilterMultipleBase<string?>
{
    protected StringInRecordFilter(string fieldName)
        : base(fieldName, null)
    {
    }

    protected StringInRecordFilter(string fieldName, IEnumerable<string?> matchValues)
        : base(fieldName, matchValues)
    {
    }

    public override bool IsValueMatch(string? recordValue)
    {
        // A value matches when Comparer returns zero against any listed value; with an empty
        // Values list, Any is false and nothing matches.
        return Values.Any(v => Comparer.Compare(recordValue, v) == 0);
    }

    public override string ToDataExpression(IDataExpressionProvider exp)
    {
        return exp.FilterTextMatchesAny(FieldName, Values);
    }

    public virtual IComparer<string?> Comparer
    {
        get { return StringPartialMatchComparer.IgnoreCase; }
    }
}
