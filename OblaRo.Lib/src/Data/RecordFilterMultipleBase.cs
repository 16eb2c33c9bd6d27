using OblaRo.Models;

namespace OblaRo.Data;

/// <summary>
/// A filter that compares one field of a record with a list of values; an empty list matches
/// nothing.
/// </summary>
public abstract class RecordFilterMultipleBase<TValue> : IRecordFilter
{
    protected RecordFilterMultipleBase(string fieldName, IEnumerable<TValue>? values)
    {
        FieldName = fieldName;
        Values = values?.ToList() ?? new List<TValue>();
    }

    public string FieldName { get; }

    public List<TValue> Values { get; }

    public virtual bool ExcludesAllRecords => Values.Count == 0;

    public abstract IRecordFilter Clone();

    public bool IsMatch(IRecord record) => TryGetRecordValue(record, out var recordValue) && IsValueMatch(recordValue);

    public abstract bool TryGetRecordValue(IRecord record, out TValue recordValue);

    public abstract bool IsValueMatch(TValue recordValue);

    public virtual bool IsValidForSource(IRecordSource? source) => source != null;

    public abstract string ToDataExpression(IDataExpressionProvider exp);
}
