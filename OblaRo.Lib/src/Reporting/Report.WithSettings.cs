/*
 * Adds typed settings to Report: the constructor hands the settings to the base, and Settings
 * casts the base value back to TSettings.
 */
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Collections;
using OblaRo.Threading;

namespace OblaRo.Reporting
{
    public abstract class Report<TSettings> : Report
        where TSettings : ReportTypeSettings
    {
        protected Report(
            TSettings settings,
            IReportingEngine engine,
            IOblaRoContext oblaRoContext
        ) 
            : base(settings, engine, oblaRoContext)
        {
        }

        /// <summary>
        /// The cast throws InvalidCastException if base.Settings ever returns something that is not
        /// a TSettings.
        /// </summary>
        public new TSettings Settings => (TSettings)base.Settings;
    }
}
