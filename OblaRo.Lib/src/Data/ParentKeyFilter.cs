using OblaRo.Models;

namespace OblaRo.Data;

/// <summary>
/// Passes the child records of one parent, by the parent key field of the source.
/// </summary>
public sealed class ParentKeyFilter : IntegerRecordFilter
{
    public ParentKeyFilter(IRecordSource source, int parentKey)
        : base(source.FieldInfo.ParentForeignKeyField!.Name, parentKey)
    {
        Source = source;
    }

    public IRecordSource Source { get; }

    public override IRecordFilter Clone() => new ParentKeyFilter(Source, Value);

    public override bool TryGetRecordValue(IRecord record, out int recordValue)
    {
        if (record is not IChildRecord child)
        {
            recordValue = 0;
            return false;
        }

        recordValue = child.ParentPrimaryKey;
        return true;
    }

    /// <summary>
    /// Valid for every source whose parent key field has the same name.
    /// </summary>
    public override bool IsValidForSource(IRecordSource? source)
        => string.Equals(source?.FieldInfo.ParentForeignKeyField?.Name, FieldName, StringComparison.OrdinalIgnoreCase);
}
