/*
 * Dockable designations sidebar, requested docked at the bottom with a 200-wide pane and marked
 * singleton; the constructor only loads its XAML.
 */
using OblaRo.ViewModels.MediaTrees;
using OblaRo.Windows.Views;

namespace OblaRo.Views.MediaTrees
{
	[ServiceRegistration( ServiceInstanceScope.Singleton )]
	[DockablePresentation( Position = DockPosition.DockedBottom, DesiredPaneWidth = 200 )]
	public partial class DesignationsSidebarView : DockableViewBase<IDesignationsSidebarViewModel>
	{
		public DesignationsSidebarView()
		{
			this.InitializeComponent();
		}
	}
}
