/*
 * Defines a report: its settings, plus an asynchronous save that takes case records and a status
 * object and returns strings.
 */
using OblaRo.Models;
using OblaRo.Settings;
using OblaRo.Collections;
using OblaRo.Threading;
using System.Threading.Tasks;

namespace OblaRo.Reporting
{
    public interface IReport
    {
        ReportTypeSettings Settings { get; }

        Task<IReadOnlyArray<string>> SaveReport(
            IReadOnlyArray<ICaseRecord> records, IExecutionStatus status
        );
    }
}
