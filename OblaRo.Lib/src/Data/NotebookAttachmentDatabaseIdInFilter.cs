using OblaRo.Models;

namespace OblaRo.Data;

/// <summary>
/// A <see cref="IRecordFilter"/> that filters <see cref="Notebook"/> objects by their attachment database id.
/// </summary>
public class NotebookAttachmentDatabaseIdInFilter : AttachmentDatabaseIdInFilter<Notebook>
{
    #region Init and Cleanup

    /// <summary>
    /// 1. Instantiates a new <see cref="NotebookAttachmentDatabaseIdInFilter"/> with a specified values.
    /// </summary>
    public NotebookAttachmentDatabaseIdInFilter(params DatabaseId[] matchValues)
    : base("Name", matchValues) { }

    /// <summary>
    /// 1. Instantiates a new <see cref="NotebookAttachmentDatabaseIdInFilter"/> with a specified values.
    /// </summary>
    public NotebookAttachmentDatabaseIdInFilter(params string[] matchValues)
    : base("Name", matchValues) { }

    #endregion
    #region Base Overrides

    public override IRecordFilter Clone()
    => new NotebookAttachmentDatabaseIdInFilter(Values.ToArray());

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
