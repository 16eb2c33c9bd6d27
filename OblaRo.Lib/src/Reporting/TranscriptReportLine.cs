using OblaRo.Collections;
using OblaRo.Models;
using System.Collections.Generic;

namespace OblaRo.Reporting;

public class TranscriptReportLine : TranscriptReportElement
{
	/// <summary>
	/// A line with no highlighter yet; the report factory adds them as it applies designations.
	/// </summary>
	public TranscriptReportLine(TranscriptLine line)
		: this(line, null, null)
	{
	}

	public TranscriptReportLine(TranscriptLine line, ReportHighlighterSummary primaryHighlighter, IReadOnlyArray<ReportHighlighterSummary> highlighters)
	{
		PrimaryHighlighter = primaryHighlighter;
		Line = line;
		// Highlighters stays null, not empty, when none are given; otherwise it is a copy, so
		// later changes to the source list don't reach it.
		if (highlighters != null && highlighters.Count > 0)
		{
			Highlighters = new List<ReportHighlighterSummary>(highlighters);
		}
	}

	public List<ReportHighlighterSummary> Highlighters { get; set; }

	public ReportHighlighterSummary PrimaryHighlighter { get; set; }

	public TranscriptLine Line { get; }
}
