using OblaRo.Models;

namespace OblaRo.Data;

/// <summary>
/// A <see cref="IRecordFilter"/> that filters records by a name value using text
/// comparison.
/// </summary>
public class NotebookNameContainsFilter : NameContainsFilter<Notebook>
{
    #region Init and Cleanup

    /// <summary>
    /// 1. Instantiates a new <see cref="NotebookNameContainsFilter"/> with a specified value.
    /// </summary>
    /// <param name="value">The value to match.</param>
    public NotebookNameContainsFilter(string value)
    : base(value) { }

    #endregion
    #region Base Overrides

    public override IRecordFilter Clone()
    => new NotebookNameContainsFilter(Value);

    public override bool TryGetRecordValue(IRecord record, out string recordValue)
    {
        // Attachment notebooks and non-notebooks yield no value, so they never match a name
        // substring.
        if ((record as Notebook)?.IsAttachmentRequired ?? true) {
            recordValue = string.Empty;
            return false;
        }

        return base.TryGetRecordValue(record, out recordValue);
    }

    public override string ToDataExpression(IDataExpressionProvider exp)
    {
        var nameExp = base.ToDataExpression(exp);
        // Like the in-memory test above, the query excludes only attachment notebooks.
        return $"Flags<>1 AND {nameExp}";
    }

    #endregion
}
