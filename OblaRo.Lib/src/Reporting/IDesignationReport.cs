/*
 * Narrows a report's settings to DesignationReportSettings, hiding IReport.Settings with the more
 * specific type.
 */
using OblaRo.Settings;

namespace OblaRo.Reporting
{
    public interface IDesignationReport : IReport
    {
        new DesignationReportSettings Settings { get; }
    }
}
