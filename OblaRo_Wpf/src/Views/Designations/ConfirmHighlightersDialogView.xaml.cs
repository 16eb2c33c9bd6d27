using OblaRo.ViewModels.Designations;
using OblaRo.Windows.Views;

namespace OblaRo.Views.Designations;

/// <summary>
/// Shows the confirmation of highlighter changes.
/// </summary>
[ServiceRegistration]
public partial class ConfirmHighlightersDialogView : ConfirmHighlightersDialogViewBase
{
    public ConfirmHighlightersDialogView()
    {
        InitializeComponent();
    }
}

/// <summary>
/// Non-generic base for the XAML root element, typed to the view model.
/// </summary>
public abstract class ConfirmHighlightersDialogViewBase : DialogViewBase<IConfirmHighlightersDialogViewModel>
{
}
