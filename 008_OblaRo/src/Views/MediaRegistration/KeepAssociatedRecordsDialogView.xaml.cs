using OblaRo.ViewModels.MediaRegistration;
using OblaRo.Windows.Views;

namespace OblaRo.Views.MediaRegistration;

/// <summary>
/// Shows the question whether associated records are kept.
/// </summary>
[ServiceRegistration]
public partial class KeepAssociatedRecordsDialogView : KeepAssociatedRecordsDialogViewBase
{
    public KeepAssociatedRecordsDialogView()
    {
        InitializeComponent();
    }
}

/// <summary>
/// Non-generic base for the XAML root element, typed to the view model.
/// </summary>
public abstract class KeepAssociatedRecordsDialogViewBase : DialogViewBase<IKeepAssociatedRecordsDialogViewModel>
{
}
