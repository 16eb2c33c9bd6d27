using OblaRo.Models;

namespace OblaRo.Data;

/// <summary>
/// A <see cref="IRecordFilter"/> that filters notebooks by name.
/// </summary>
public class NotebookNameFilter : NameFilter<Notebook>
{
    #region Init and Cleanup

    /// <summary>
    /// 1. Instantiates a new <see cref="NotebookNameFilter"/> with a specified value.
    /// </summary>
    /// <remarks>
    /// This filter will use string comparisons as per the results of "string1.Compare(string2) == 0".
    /// </remarks>
    public NotebookNameFilter(string value)
    : base(value) { }

    #endregion
    #region Base Overrides

    public override IRecordFilter Clone()
    => new NotebookNameFilter(Value);

    public override bool TryGetRecordValue(IRecord record, out string recordValue)
    {
        // Attachment notebooks and non-notebooks yield no value, so they are never matched by
        // name.
        if ((record as Notebook)?.IsAttachmentRequired ?? true) {
            recordValue = null!;
            return false;
        }

        return base.TryGetRecordValue(record, out recordValue);
    }

    public override string ToDataExpression(IDataExpressionProvider exp)
    {
        var it = base.ToDataExpression(exp);
        // "Flags<>1" keeps attachment rows out of the query, matching the in-memory exclusion
        // above.
        return $"Flags<>1 AND {it}";
    }

    #endregion
}
