/*
 * Copies a highlighter's id, color and description, adds an index, and orders by that index.
 */
namespace OblaRo.Reporting;

using OblaRo.Drawing;
using OblaRo.Models;

public class ReportHighlighter : ReportElement, IComparable {
    #region Constructor

    public ReportHighlighter(Highlighter highlighter, int index) {
        Id = highlighter.Id;
        Color = highlighter.Color;
        Name = highlighter.Description;
        Index = index;
    }

    #endregion

    #region Properties

    public int Id { get; }

    public string Name { get; }

    public Color Color { get; }

    public int Index { get; }

    #endregion

    #region IComparable

    /// <summary>
    /// Compares by Index. A null or non-ReportHighlighter argument gives a null right side, which
    /// Comparer&lt;int?&gt; ranks below any value, so the result is 1.
    /// </summary>
    public int CompareTo(object? obj) {
        int? left = Index;
        int? right = (obj as ReportHighlighter)?.Index;
        return Comparer<int?>.Default.Compare(left, right);
    }

    #endregion
}
