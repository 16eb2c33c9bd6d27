namespace OblaRo.Reporting;

using System.Diagnostics.CodeAnalysis;
using OblaRo.Collections;
using OblaRo.Models;

/// <summary>Designations column base class for Designations and Counters columns.</summary>
public abstract class DesignationsColumnBase : ObjectionReportColumn {
    /// <summary>Highlighter(s) for designation(s) to include in this column.</summary>
    public IReadOnlyArray<int> HighlighterIds { get; set; } = ReadOnlyArray<int>.Empty;

    /// <summary>
    /// Repeats the field initializer, so HighlighterIds is never null after construction.
    /// </summary>
    protected DesignationsColumnBase(ObjectionReportColumnType type) : base(type) {
        HighlighterIds = ReadOnlyArray<int>.Empty;
    }

    /// <summary>
    /// Shares the same HighlighterIds instance with the destination instead of copying its items.
    /// </summary>
    public override void CopyTo(ObjectionReportColumn destination, bool deepCopy = false) {
        base.CopyTo(destination, deepCopy);

        if (destination is DesignationsColumnBase type) {
            type.HighlighterIds = HighlighterIds;
        }
    }
}
