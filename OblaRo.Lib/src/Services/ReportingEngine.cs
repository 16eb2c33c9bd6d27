/*
 * Abstract reporting engine: it passes a lazily resolved context to ServiceBase and leaves
 * CreateReport, which turns a report XML path into strings asynchronously, to subclasses.
 */
using OblaRo.Collections;
using OblaRo.Threading;
using System;
using System.Threading.Tasks;
using OblaRo.Reporting;

namespace OblaRo.Services
{
    public abstract class ReportingEngine : ServiceBase, IReportingEngine
    {
        protected ReportingEngine(Lazy<IOblaRoContext> oblaRoContext)
            : base(oblaRoContext)
        {
        }

        public abstract Task<IReadOnlyArray<string>> CreateReport(
            string reportXmlPath, IExecutionStatus status
        );
    }
}
