using OblaRo.Models;

namespace OblaRo.Data;

/// <summary>
/// A <see cref="IRecordFilter"/> that filters <see cref="Notebook"/> objects on the original record flags.
/// </summary>
public class NotebookFlagFilter : IRecordFilter
{
    #region Init and Cleanup

    /// <summary>
    /// 1. Initializes a <see cref="NotebookFlagFilter"/> instance.
    /// </summary>
    /// <param name="flag">The flag to use while filtering records.</param>
    /// <param name="hasFlag">Set to <c>false</c> to filter for records that do not have the flag.</param>
    public NotebookFlagFilter(NotebookFlags flag, bool hasFlag = true)
    {
        HasFlag = hasFlag;
        Flag = flag;
    }

    #endregion
    #region Base Overrides


    public virtual IRecordFilter Clone()
    => new NotebookFlagFilter(Flag, HasFlag);

    /// <summary>
    /// A record without a value never matches, even when HasFlag is false, so non-notebooks are
    /// excluded either way.
    /// </summary>
    public bool IsMatch(IRecord record)
    => TryGetRecordValue(record, out bool recordValue) && recordValue == HasFlag;

    public virtual bool IsValidForSource(IRecordSource source)
    {
        if (source is null) {
            return false;
        }

        return source.IsSourceForType<Notebook>();
    }

    /// <summary>
    /// The test is whole-value equality on Flags, not a bit test, so a notebook carrying extra
    /// flags does not count as having Flag.
    /// </summary>
    public bool TryGetRecordValue(IRecord record, out bool recordValue)
    {
        if (record is Notebook notebook) {
            recordValue = notebook.Flags == Flag;
            return true;
        }

        recordValue = false;
        return false;
    }

    /// <summary>
    /// The query uses the same equality as the in-memory test: with Flag 4, true gives "Flags=4"
    /// and false gives "Flags&lt;&gt;4".
    /// </summary>
    public string ToDataExpression(IDataExpressionProvider exp)
    => $"Flags{(HasFlag ? "=" : "<>")}{(int)Flag}";

    public bool ExcludesAllRecords => false;
    #endregion
    #region Properties

    /// <summary>
    /// Gets or sets a boolean value indicating if the rule should pass records with this flag or records without this flag.
    /// </summary>
    public bool HasFlag { get; set; }

    /// <summary>
    /// Gets or sets the flag this filter is using against the record set.
    /// </summary>
    public NotebookFlags Flag { get; set; }

    #endregion
}
