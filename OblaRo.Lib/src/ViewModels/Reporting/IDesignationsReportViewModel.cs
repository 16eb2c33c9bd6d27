/*
 * Dialog view model for a designations report: takes initial settings and case records, and
 * exposes separate read-only output settings.
 */
using OblaRo.Collections;
using OblaRo.Models;
using OblaRo.Settings;

namespace OblaRo.ViewModels.Reporting;

public interface IDesignationsReportViewModel : IDialogViewModel
{
/* Dialog */

    ReportTypeSettings InitialSettings { get; set; }
    ReportTypeSettings OutputSettings { get; }
    IReadOnlyArray<ICaseRecord> Records { get; set; }

}
