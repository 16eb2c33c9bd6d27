/*
 * Common base type for transcript report parts; adds nothing to ReportElement.
 */
namespace OblaRo.Reporting;

public class TranscriptReportElement : ReportElement
{
}
