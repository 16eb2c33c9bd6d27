/*
 * Base for filters that test one field of a record against an inclusive Min..Max range. Subclasses
 * read the value and build the data expression; matching and the empty-range check use the default
 * comparer.
 */
using OblaRo.Models;

namespace OblaRo.Data;

/// <summary>
/// A filter that passes records whose field lies between Min and Max, both included.
/// </summary>
public abstract class RangeRecordFilter<TValue> : IRecordFilter
{
    protected RangeRecordFilter(string fieldName, TValue min, TValue max)
    {
        FieldName = fieldName;
        Min = min;
        Max = max;
    }

    public string FieldName { get; }

    public TValue Min { get; }

    public TValue Max { get; }

    /// <summary>
    /// A reversed range matches nothing; for example, Min 5 and Max 3 compare greater than 0.
    /// </summary>
    public virtual bool ExcludesAllRecords => Comparer<TValue>.Default.Compare(Min, Max) > 0;

    public abstract IRecordFilter Clone();

    /// <summary>
    /// A record that lacks the field fails before its value is compared.
    /// </summary>
    public bool IsMatch(IRecord record) => TryGetRecordValue(record, out var recordValue) && IsValueMatch(recordValue);

    public abstract bool TryGetRecordValue(IRecord record, out TValue recordValue);

    public virtual bool IsValueMatch(TValue recordValue)
        => Comparer<TValue>.Default.Compare(recordValue, Min) >= 0 && Comparer<TValue>.Default.Compare(recordValue, Max) <= 0;

    public virtual bool IsValidForSource(IRecordSource? source) => source != null;

    public abstract string ToDataExpression(IDataExpressionProvider exp);
}
