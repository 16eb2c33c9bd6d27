using OblaRo.Models;

namespace OblaRo.Data;

/// <summary>
/// A <see cref="IRecordFilter"/> that filters Notebooks based on name, accepting any Notebook that has a name value that
/// <see cref="NameInFilter{TRecord}.Matches(string)"/> the any of the supplied names.
/// </summary>
public class NotebookNameInFilter : NameInFilter<Notebook>
{
    #region Init and Cleanup

    /// <summary>
    /// 1. Instantiates a new <see cref="NotebookNameInFilter"/>.
    /// </summary>
    /// <param name="values">The values to include in the filter rule.</param>
    public NotebookNameInFilter(params string[] values)
    : base(values) { }

    #endregion
    #region Base Overrides

    public override IRecordFilter Clone()
    => new NotebookNameInFilter(Values.ToArray());

    public override bool TryGetRecordValue(IRecord record, out string recordValue)
    {
        // Attachment notebooks and non-notebooks yield no value, so they never match any listed
        // name.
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
