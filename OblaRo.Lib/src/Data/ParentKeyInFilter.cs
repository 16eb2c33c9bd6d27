/*
 * Matches child records whose parent primary key is one of a set of keys. The field name comes
 * from the source's parent foreign-key field, and any source whose parent key field has the same
 * name, ignoring case, is valid.
 */
using OblaRo.Models;

namespace OblaRo.Data;

/// <summary>
/// Passes the child records of any of the given parents.
/// </summary>
public sealed class ParentKeyInFilter : IntegerInRecordFilter
{
    /// <summary>
    /// The source must have a parent foreign-key field; if that field is null, reading its Name
    /// throws.
    /// </summary>
    public ParentKeyInFilter(IRecordSource source, IEnumerable<int> parentKeys)
        : base(source.FieldInfo.ParentForeignKeyField!.Name, parentKeys)
    {
        Source = source;
    }

    public IRecordSource Source { get; }

    public override IRecordFilter Clone() => new ParentKeyInFilter(Source, Values.ToArray());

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

    public override bool IsValidForSource(IRecordSource? source)
        => string.Equals(source?.FieldInfo.ParentForeignKeyField?.Name, FieldName, StringComparison.OrdinalIgnoreCase);
}
