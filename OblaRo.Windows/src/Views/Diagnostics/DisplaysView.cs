/*
 * Code-behind for a dockable diagnostics view that passes the size of its display layout on to the
 * view model.
 */
namespace OblaRo.Windows.Views.Diagnostics;

/// <summary>
/// Interaction logic for DisplaysView.xaml
/// </summary>
[OblaRo.ServiceRegistration(OblaRo.ServiceInstanceScope.Shared)]
public partial class DisplaysView
    : DockableViewBase<OblaRo.ViewModels.Diagnostics.IDisplaysViewModel> {
    public DisplaysView() {
        InitializeComponent();
    }

    private void HandleDisplayLayoutSizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
    {
        if (this.ViewModel is OblaRo.ViewModels.Diagnostics.DisplaysViewModel displays)
        {
            // NewSize holds doubles that are narrowed to float. Nothing is updated unless the view
            // model is the concrete DisplaysViewModel.
            displays.LayoutWidth = (float)e.NewSize.Width;
            displays.LayoutHeight = (float)e.NewSize.Height;
        }
    }
}
