using OblaRo.Models;

namespace OblaRo.Data;

/// <summary>
/// A <see cref="IRecordFilter"/> that filters <see cref="Notebook"/> objects by a name value using text
/// comparison.
/// </summary>
public class NotebookNameBeginsWithFilter : NameBeginsWithFilter<Notebook>
{
    #region Init and Cleanup

    /// <summary>
    /// 1. Instantiates a new <see cref="NotebookNameBeginsWithFilter"/> with a specified value.
    /// </summary>
    /// <param name="value">The value to match.</param>
    public NotebookNameBeginsWithFilter(string value)
    : base(value) { }

    #endregion
    #region Base Overrides

    public override IRecordFilter Clone()
    => new NotebookNameBeginsWithFilter(Value);

    public override bool TryGetRecordValue(IRecord record, out string recordValue)
    {
        // Attachment notebooks and non-notebooks yield no value, so a prefix never matches them.
        if ((record as Notebook)?.IsAttachmentRequired ?? true) {
            recordValue = string.Empty;
            return false;
        }

        return base.TryGetRecordValue(record, out recordValue);
    }

    public override string ToDataExpression(IDataExpressionProvider exp)
    {
        var it = base.ToDataExpression(exp);
        // "Flags<>1" mirrors the attachment exclusion in the query, so query and in-memory results
        // agree.
        return $"Flags<>1 AND {it}";
    }

    #endregion
}
