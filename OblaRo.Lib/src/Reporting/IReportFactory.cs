/*
 * Checks whether records suit a report, then builds Report objects from case records.
 */
using OblaRo.Collections;
using OblaRo.Models;

namespace OblaRo.Reporting;

public interface IReportFactory
{
    bool HasValidRecords(IReadOnlyArray<IRecord> records);

    Task<IReadOnlyArray<Report>> Create(IReadOnlyArray<ICaseRecord> records);
}
