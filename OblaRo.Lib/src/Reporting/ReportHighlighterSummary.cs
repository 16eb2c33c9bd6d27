/*
 * Report highlighter that also stores a duration passed in at construction.
 */
namespace OblaRo.Reporting;

using OblaRo.Models;

public class ReportHighlighterSummary : ReportHighlighter {

    public ReportHighlighterSummary(Highlighter highlighter, TimeSpan duration, int index) : base(highlighter, index) {
        Duration = duration;
    }

    public TimeSpan Duration { get; }
}
