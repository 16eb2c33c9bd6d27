/*
 * Captures one deposition for the report by copying the deponent name, date, page-line range and
 * lines per page from its transcript, next to the supplied lines and highlighter count.
 */
using OblaRo.Collections;
using OblaRo.Models;
using System;

namespace OblaRo.Reporting;

public class TranscriptReportDeposition : TranscriptReportElement
{
	public int LinesPerPage { get; }

	public PageLineRange PageLineRange { get; }

	public IReadOnlyArray<TranscriptReportLine> Lines { get; }

	public int HighlighterCount { get; }

	public string Name { get; }

	public DateTime? Date { get; }

	public TranscriptReportDeposition(Deposition deposition, IReadOnlyArray<TranscriptReportLine> lines, int highlighterCount)
	{
		Name = deposition.Transcript?.Deponent;
		Date = deposition.Transcript?.Date;
		Lines = lines;
		// Without a transcript, Name and Date stay null, the range becomes PageLineRange.Empty and
		// LinesPerPage becomes 0.
		PageLineRange = deposition.Transcript?.PageLineRange ?? PageLineRange.Empty;
		LinesPerPage = deposition.Transcript?.LinesPerPage ?? 0;
		HighlighterCount = highlighterCount;
	}
}
