/*
 * Matches notebooks whose name, used here as a native path, ends with the filter value, ignoring
 * case. Only native notebooks are tested. The same pattern serves both the in-memory test and the
 * query expression, and subclasses can override it.
 */
using System;
using System.Text.RegularExpressions;

using OblaRo.Collections;
using OblaRo.Models;

namespace OblaRo.Data;

/// <summary>
/// A <see cref="IRecordFilter"/> that filters notebooks by their native path.
/// </summary>
/// <inheritdoc />
public class NotebookNativeFilenameFilter(string value) : RecordFilterBase<string>("Name", value)
{
    #region Base Overrides

    public override IRecordFilter Clone() => new NotebookNativeFilenameFilter(Value);

    public override bool TryGetRecordValue(IRecord record, out string recordValue)
    {
        // Non-native notebooks and other records report no value, so they never reach the regex
        // test.
        if (record is not Notebook notebook || !notebook.IsNative) {
            recordValue = string.Empty;
            return false;
        }
        // A null name becomes empty, so Regex.IsMatch never receives null.
        recordValue = notebook.Name ?? string.Empty;
        return true;
    }

    public override string ToDataExpression(IDataExpressionProvider exp)
    {
        var filterExp = exp.FilterTextMatchesRegex(FieldName, GetRegexPattern());
        // The regex condition is wrapped in parentheses so the Flags test applies to the whole
        // expression.
        return $"Flags=4 AND ({filterExp})";
    }

    public override bool IsValueMatch(string recordValue)
    => Regex.IsMatch(recordValue, GetRegexPattern());

    /// <summary>
    /// Regex.Escape makes the value literal. For example, "a.pdf" becomes "a\.pdf", and the end
    /// anchor means "C:\docs\A.PDF" matches while "a.pdf.bak" does not.
    /// </summary>
    protected virtual string GetRegexPattern() => $"^.*((?i){Regex.Escape(Value)})$";
    #endregion
    #region Properties

    public override bool ExcludesAllRecords => false;

    #endregion
}
