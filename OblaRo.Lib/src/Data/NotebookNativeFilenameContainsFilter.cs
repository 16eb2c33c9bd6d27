using System.Text.RegularExpressions;

namespace OblaRo.Data;

/// <summary>
/// A <see cref="NotebookNativeFilenameFilter"/> that matches any substring.
/// </summary>
/// <inheritdoc />
public class NotebookNativeFilenameContainsFilter(string value) : NotebookNativeFilenameFilter(value)
{
    #region Base Overrides

    public override IRecordFilter Clone() => new NotebookNativeFilenameContainsFilter(Value);

    /// <summary>
    /// The match may be followed only by characters other than slashes, so it must fall within the
    /// last path segment.
    /// </summary>
    protected override string GetRegexPattern() => $"^.*((?i){Regex.Escape(Value)})[^\\\\/]*$";
    #endregion
}
