/*
 * Dialog view model contract that exposes settable report settings and the case records the report
 * works on.
 */
using OblaRo.Collections;
using OblaRo.Devices;
using OblaRo.Models;
using OblaRo.Settings;
using MvvmCross.ViewModels;

namespace OblaRo.ViewModels.Reporting
{
    public interface IReportViewModel : IDialogViewModel
    {
        ReportTypeSettings Settings { get; set; }
        IReadOnlyArray<ICaseRecord> Records { get; set; }
    }
}
