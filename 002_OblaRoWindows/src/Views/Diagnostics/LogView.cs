namespace OblaRo.Windows.Views.Diagnostics;

/// <summary>
/// Interaction logic for LogView.xaml
/// </summary>
[OblaRo.ServiceRegistration(OblaRo.ServiceInstanceScope.Shared)]
[OblaRo.Views.DockablePresentation(
    Position             = OblaRo.DockPosition.DockedBottom,
    DesiredPaneHeight    = 250F,
    InsertAtBeginning    = true)]
public partial class LogView
    : DockableViewBase<OblaRo.ViewModels.Diagnostics.ILogViewModel> {
    /// <summary>
    /// The dock attribute places this pane first in the bottom area at a desired height of 250.
    /// </summary>
    public LogView() {
        InitializeComponent();
    }
}
