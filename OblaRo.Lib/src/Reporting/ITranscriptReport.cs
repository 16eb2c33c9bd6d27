/*
 * Narrows a report's settings to TranscriptReportSettings, hiding IReport.Settings with the more
 * specific type.
 */
using OblaRo.Settings;

namespace OblaRo.Reporting
{
    public interface ITranscriptReport : IReport
    {
        new TranscriptReportSettings Settings { get; }
    }
}
