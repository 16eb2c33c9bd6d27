/*
 * Dialog view model for an objection report: takes initial settings and case records, and exposes
 * output settings and observable column lists.
 */
using OblaRo.Collections;
using OblaRo.Models;
using OblaRo.Reporting;
using OblaRo.Settings;

namespace OblaRo.ViewModels.Reporting;

public interface IObjectionReportViewModel : IDialogViewModel
{
/* Dialog */

    ObjectionReportSettings InitialSettings { get; set; }
    ObjectionReportSettings OutputSettings { get; }
    IReadOnlyArray<ICaseRecord> Records { get; set; }


    /// <summary>
    /// The designation and objection column lists are kept apart from Columns, which holds
    /// per-column view models.
    /// </summary>
    ObservableList<DesignationsColumn> DesignationColumns { get; }
    ObservableList<ObjectionsColumn> ObjectionColumns { get; }
    ObservableList<IObjectionReportColumnViewModel> Columns { get; }
}
