using OblaRo.ViewModels.MediaRegistration;
using OblaRo.Windows.Views;
using System.Windows;
using OblaRo.Extensions;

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

    private KeepAssociatedRecordsDialogViewModel? Dialog => ViewModel as KeepAssociatedRecordsDialogViewModel;

    private void HandleKeepClick(object sender, RoutedEventArgs e) => Dialog?.HandleKeepClick().HandleFaulted(LogAspect.UI);

    private void HandleDiscardClick(object sender, RoutedEventArgs e) => Dialog?.HandleDiscardClick().HandleFaulted(LogAspect.UI);
}

/// <summary>
/// Non-generic base for the XAML root element, typed to the view model.
/// </summary>
public abstract class KeepAssociatedRecordsDialogViewBase : DialogViewBase<IKeepAssociatedRecordsDialogViewModel>
{
}
