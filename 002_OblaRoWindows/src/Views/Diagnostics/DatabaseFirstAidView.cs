namespace OblaRo.Windows.Views.Diagnostics;

/// <summary>
/// Interaction logic for DatabaseFirstAidView.xaml
/// </summary>
[OblaRo.ServiceRegistration(OblaRo.ServiceInstanceScope.Shared)]
public partial class DatabaseFirstAidView
    : ViewBase<OblaRo.ViewModels.Diagnostics.IDatabaseFirstAidViewModel>
{
    /// <summary>
    /// Loads the XAML, which declares no named elements of its own.
    /// </summary>
    public DatabaseFirstAidView() {
        InitializeComponent();
    }
}
