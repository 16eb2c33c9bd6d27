/*
 * Base for filters that keep records whose string field matches Value: the provider builds the
 * query text, and IsValueMatch checks in memory with an overridable comparer.
 */
namespace OblaRo.Data;

using System.Collections;
using OblaRo.Comparers;

public abstract class StringRecordFilter : RecordFilterBase<string?>
{
    protected StringRecordFilter(string fieldName, string? value)
        : base(fieldName, value)
    {
    }

    public override string ToDataExpression(IDataExpressionProvider exp)
    {
        return exp.FilterTextMatches(FieldName, Value);
    }

    public override bool IsValueMatch(string? recordValue)
    {
        // A match is a zero result from Comparer; a null or empty Value is reported below as
        // excluding all records.
        return Comparer.Compare(recordValue, Value) == 0;
    }

    public virtual IComparer<string?> Comparer
    {
        get { return StringPartialMatchComparer.IgnoreCase; }
    }

    public override bool ExcludesAllRecords
    {
        get { return string.IsNullOrEmpty(Value); }
    }
}
