namespace OblaRo.Windows.Views.Diagnostics;

/// <summary>
/// Interaction logic for DatabaseBackupView.xaml
/// </summary>
[OblaRo.ServiceRegistration(OblaRo.ServiceInstanceScope.Shared)]
public partial class DatabaseBackupView
    : ViewBase<OblaRo.ViewModels.Diagnostics.IDatabaseBackupViewModel>
{
    /// <summary>
    /// Loads the XAML, which declares no named elements of its own.
    /// </summary>
    public DatabaseBackupView() {
        InitializeComponent();
    }
}
