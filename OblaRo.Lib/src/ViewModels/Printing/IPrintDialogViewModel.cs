/*
 * Dialog view model that exposes a read-only print session.
 */
using OblaRo.Printing;

namespace OblaRo.ViewModels.Printing;

public interface IPrintDialogViewModel : IDialogViewModel
{
/* Properties */

    IPrintSession Session { get; }



}
