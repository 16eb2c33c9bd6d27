using OblaRo.ViewModels.Printing;
using OblaRo.Windows.Views;

namespace OblaRo.Views.Printing;

/// <summary>
/// Shows the print dialog.
/// </summary>
[ServiceRegistration]
public partial class PrintDialogView : PrintDialogViewBase
{
    public PrintDialogView()
    {
        InitializeComponent();
    }
}

/// <summary>
/// Non-generic base for the XAML root element, typed to the view model.
/// </summary>
public abstract class PrintDialogViewBase : DialogViewBase<IPrintDialogViewModel>
{
}
