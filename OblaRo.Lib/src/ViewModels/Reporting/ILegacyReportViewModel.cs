/*
 * Report dialog model that takes initial settings and records, and exposes its output settings
 * read-only.
 */
using OblaRo.Collections;
using OblaRo.Models;
using OblaRo.Settings;

namespace OblaRo.ViewModels.Reporting {
    public interface ILegacyReportViewModel : IDialogViewModel {
        ReportTypeSettings InitialSettings { get; set; }
        ReportTypeSettings OutputSettings { get; }
        IReadOnlyArray<ICaseRecord> Records { get; set; }
    }
}
