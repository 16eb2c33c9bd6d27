/*
 * Code-behind for a dockable sidebar whose attribute asks for it to be docked on the left with a
 * desired pane width of 200. The constructor only loads its XAML.
 */
namespace OblaRo.Windows.Views.MediaTrees;

/// <summary>
/// Interaction logic for MediaScriptsSidebarView.xaml
/// </summary>
[OblaRo.ServiceRegistration(OblaRo.ServiceInstanceScope.Shared)]
[OblaRo.Views.DockablePresentation(
    Position          = OblaRo.DockPosition.DockedLeft,
    DesiredPaneWidth  = 200F)]
public partial class MediaScriptsSidebarView
    : DockableViewBase<OblaRo.ViewModels.MediaTrees.IMediaScriptsSidebarViewModel> {
    public MediaScriptsSidebarView() {
        InitializeComponent();
    }
}
