/*
 * Dockable sidebar for the media scripts view model, marked singleton and requested docked at the
 * bottom in a 200-wide pane; the constructor loads its XAML.
 */
using GongSolutions.Wpf.DragDrop;
using OblaRo.ViewModels;
using OblaRo.ViewModels.MediaTrees;

namespace OblaRo.Views.MediaTrees
{
	[ServiceRegistration( ServiceInstanceScope.Singleton )]
	[DockablePresentation( Position = DockPosition.DockedBottom, DesiredPaneWidth = 200 )]
	public partial class MediaScriptsSidebarView : DockableViewBase<IMediaScriptsSidebarViewModel>
	{
		public MediaScriptsSidebarView()
		{
			this.InitializeComponent();
		}
	}
}
