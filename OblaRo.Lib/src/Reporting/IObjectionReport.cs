/*
 * Narrows a report's settings to ObjectionReportSettings, hiding IReport.Settings with the more
 * specific type.
 */
using OblaRo.Settings;

namespace OblaRo.Reporting
{
    public interface IObjectionReport : IReport
    {
        new ObjectionReportSettings Settings { get; }
    }
}
