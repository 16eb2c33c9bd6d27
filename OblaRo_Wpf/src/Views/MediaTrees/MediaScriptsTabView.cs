/*
 * Media scripts tab view code-behind, marked singleton and typed to its view model; the
 * constructor only loads its XAML.
 */
using GongSolutions.Wpf.DragDrop;
using OblaRo.ViewModels;
using OblaRo.ViewModels.MediaTrees;

namespace OblaRo.Views.MediaTrees
{
	[ServiceRegistration( ServiceInstanceScope.Singleton )]
	public partial class MediaScriptsTabView : TabItemViewBase<IMediaScriptsTabViewModel>
	{
		public MediaScriptsTabView()
		{
			this.InitializeComponent();
		}
	}
}
