using OblaRo.Models;

namespace OblaRo.Data;

/// <summary>
/// A filter that compares one field of a record with one value, in memory and in the database.
/// </summary>
public abstract class RecordFilterBase<TValue> : IRecordFilter
{
    protected RecordFilterBase(string fieldName, TValue value)
    {
        FieldName = fieldName;
        Value = value;
    }

    /// <summary>
    /// Gets the name of the database field that the filter compares.
    /// </summary>
    public string FieldName { get; }

    public TValue Value { get; }

    public virtual bool ExcludesAllRecords => false;

    public abstract IRecordFilter Clone();

    /// <summary>
    /// A record matches when it has the field and its value matches.
    /// </summary>
    public bool IsMatch(IRecord record) => TryGetRecordValue(record, out var recordValue) && IsValueMatch(recordValue);

    /// <summary>
    /// Gets the record's value of the field; false when the record has no such field.
    /// </summary>
    public abstract bool TryGetRecordValue(IRecord record, out TValue recordValue);

    public abstract bool IsValueMatch(TValue recordValue);

    public virtual bool IsValidForSource(IRecordSource? source) => source != null;

    public abstract string ToDataExpression(IDataExpressionProvider exp);

    /// <summary>
    /// Combines two filters; a record must match both.
    /// </summary>
    public static RecordFilterList operator &(RecordFilterBase<TValue> left, IRecordFilter right)
        => new(RecordFilterCombineMethod.And, left, right);
}
