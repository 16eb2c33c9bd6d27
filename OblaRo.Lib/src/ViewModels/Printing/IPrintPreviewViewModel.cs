/*
 * Print page view model bound to a single, settable print job page.
 */
using OblaRo.Printing;

namespace OblaRo.ViewModels.Printing;

public interface IPrintPreviewViewModel : IPrintPageViewModelBase
{
    PrintJobPage Page { get; set; }
}
