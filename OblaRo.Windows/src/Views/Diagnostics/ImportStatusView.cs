/*
 * Code-behind for an import status dialog whose save-errors button starts the view model's
 * SaveErrors task without awaiting it.
 */
using OblaRo.Extensions;

namespace OblaRo.Windows.Views.Diagnostics;

/// <summary>
/// Interaction logic for ImportStatusView.xaml
/// </summary>
[OblaRo.ServiceRegistration(OblaRo.ServiceInstanceScope.Shared)]
public partial class ImportStatusView
    : ImportStatusViewBase
{
    public ImportStatusView() {
        InitializeComponent();
    }

    /// <summary>
    /// Nothing runs unless ViewModel is an ImportStatusViewModel. Otherwise the task goes to
    /// HandleFaulted.
    /// </summary>
    private void HandleSaveErrorsClick(object sender, System.Windows.RoutedEventArgs e)
        => (this.ViewModel as OblaRo.ViewModels.Diagnostics.ImportStatusViewModel)?.SaveErrors().HandleFaulted();
}

public class ImportStatusViewBase
    : DialogViewBase<OblaRo.ViewModels.Diagnostics.IImportStatusViewModel>
{ }
