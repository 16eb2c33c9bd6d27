/*
 * Entry read from a line of an objection-list file, or an error on such a line; Matches finds
 * entries for a given deposition and page-line range.
 */
namespace OblaRo.Reporting;

using OblaRo.Collections;
using OblaRo.Models;
using OblaRo.Utils;

/// <summary>Refers to part of a deposition transcript. </summary>
public class Remark {

    public PageLineRange Range { get; set; }
    public Party Side { get; set; }
    public int UsageCount { get; set; }
    public int SourceLineNumber { get; set; }

    /// <summary>
    /// Deposition ids compare ignoring case. With exact set the range must be equal; otherwise any
    /// overlap is enough.
    /// </summary>
    public bool Matches(string depositionId, PageLineRange range, bool exact) {
        if (!string.Equals(depositionId, DepositionId, StringComparison.OrdinalIgnoreCase)) {
            return false;
        }
        if (exact && Range != range) {
            return false;
        }
        if (!exact && !Range.Overlaps(range)) {
            return false;
        }
        return true;
    }

    /// <summary>The deposition ID (code name).</summary>
    public string DepositionId { get; set; } = string.Empty;
    public string Text { get; set; } = string.Empty;

}
