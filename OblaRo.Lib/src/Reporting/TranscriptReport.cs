/*
 * Holds a transcript report's settings and collected data: the depositions and highlighter
 * summaries it lists, plus layout, overlap and highlighting options. Setting ReportType also sets
 * the inherited ReportName, so the display name follows the chosen layout.
 */
using OblaRo.IO;
using OblaRo.Models;
using OblaRo.Reporting;
using OblaRo.Settings;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace OblaRo.Reporting;

public class TranscriptReport : Report
{
	private TranscriptReportType _reportType;

	public List<TranscriptReportDeposition> Depositions { get; } = new();

	public List<ReportHighlighterSummary> Highlighters { get; } = new List<ReportHighlighterSummary>();

	public TranscriptReport(IPaths paths)
		: base(paths)
	{
	}

	public TranscriptReportType ReportType
	{
		get
		{
			return _reportType;
		}
		set
		{
			// The assignment stores the new value in the field before branching on it, so the
			// getter always returns it; any enum value not listed here leaves ReportName
			// unchanged.
			switch (_reportType = value)
			{
			case TranscriptReportType.Standard:
				ReportName = "Standard Transcript Report";
				break;
			// The horizontal and vertical condensed layouts share one report name; only ReportType tells them apart.
			case TranscriptReportType.Condensed:
			case TranscriptReportType.CondensedVertical:
				ReportName = "Condensed Transcript Report";
				break;
			}
		}
	}

	public TranscriptReportDesignationOverlapPriority DesignationOverlapPriority { get; set; }

	public bool HighlightDesignationText { get; set; }

	public float MinHighlightLightness { get; set; }
	public bool IsFirstPageFull { get; set; }

	public bool PrintColorKey { get; set; }
}
