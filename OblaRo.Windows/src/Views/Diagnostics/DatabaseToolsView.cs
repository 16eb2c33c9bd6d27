/*
 * Code-behind for a database tools dialog. Its three buttons choose which tool the view model
 * shows by assigning one of the view model's own tool models to SelectedToolModel.
 */
namespace OblaRo.Windows.Views.Diagnostics;

/// <summary>
/// Interaction logic for DatabaseToolsView.xaml
/// </summary>
[OblaRo.ServiceRegistration(OblaRo.ServiceInstanceScope.Shared)]
public partial class DatabaseToolsView : DatabaseToolsViewBase
{
    public DatabaseToolsView() {
        InitializeComponent();
    }

    /// <summary>
    /// These members are on the interface, so no downcast is needed, but ViewModel is used directly
    /// and must be set before any click.
    /// </summary>
    private void HandleOptimizeClick(object sender, System.Windows.RoutedEventArgs e) => this.ViewModel.SelectedToolModel = this.ViewModel.OptimizeModel;

    private void HandleBackupClick(object sender, System.Windows.RoutedEventArgs e) => this.ViewModel.SelectedToolModel = this.ViewModel.BackupModel;

    private void HandleFirstAidClick(object sender, System.Windows.RoutedEventArgs e) => this.ViewModel.SelectedToolModel = this.ViewModel.FirstAidModel;
}

public abstract class DatabaseToolsViewBase
    : DialogViewBase<OblaRo.ViewModels.Diagnostics.IDatabaseToolsViewModel>
{ }
