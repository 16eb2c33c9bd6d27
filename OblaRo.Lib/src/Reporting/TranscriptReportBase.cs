/*
 * Base for reports that need designation data. The constructor takes the OblaRo context from the
 * designations context and passes it to the base report. It keeps the designations context for
 * subclasses through a protected property.
 */
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Threading;
using OblaRo.Extensions;
using OblaRo.Reporting;

namespace OblaRo.Reporting
{
    public abstract class TranscriptReportBase<TSettings> : Report<TSettings>
        where TSettings : ReportTypeSettings
    {
        protected TranscriptReportBase(
            TSettings settings,
            IReportingEngine engine,
            IDesignationsContext designationsContext
        )
            : base(settings, engine, designationsContext.OblaRoContext)
        {
            DesignationsContext = designationsContext;
        }

        protected IDesignationsContext DesignationsContext { get; }
    }
}
