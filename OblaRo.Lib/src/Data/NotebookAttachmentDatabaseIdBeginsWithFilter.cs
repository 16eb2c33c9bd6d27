using OblaRo.Models;

namespace OblaRo.Data;

/// <summary>
/// A <see cref="IRecordFilter"/> that filters <see cref="Notebook"/> records by a database id using text
/// comparison.
/// </summary>
public class NotebookAttachmentDatabaseIdBeginsWithFilter : AttachmentDatabaseIdBeginsWithFilter<Notebook>
{
    #region Init and Cleanup

    /// <summary>
    /// 1. Instantiates a new <see cref="NotebookAttachmentDatabaseIdBeginsWithFilter"/> with a specified value.
    /// </summary>
    /// <param name="value">The value to match.</param>
    public NotebookAttachmentDatabaseIdBeginsWithFilter(string value)
    : base("Name", value) { }

    #endregion
    #region Base Overrides

    public override IRecordFilter Clone()
    => new NotebookAttachmentDatabaseIdBeginsWithFilter(Value);

    public override bool TryGetRecordValue(IRecord record, out string recordValue)
    {
        // Only notebooks that require an attachment are tested here; all others yield no value.
        if ((record as Notebook)?.IsAttachmentRequired != true) {
            recordValue = string.Empty;
            return false;
        }

        return base.TryGetRecordValue(record, out recordValue);
    }

    public override string ToDataExpression(IDataExpressionProvider exp)
    {
        var filterExp = base.ToDataExpression(exp);
        // "Flags=1" confines the query to attachment rows, matching the in-memory restriction.
        return $"Flags=1 AND {filterExp}";
    }

    #endregion
}
