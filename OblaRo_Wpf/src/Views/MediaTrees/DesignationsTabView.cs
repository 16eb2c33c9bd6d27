/*
 * Singleton-marked tab view code-behind for the designations tab view model; the constructor only
 * loads its XAML.
 */
using GongSolutions.Wpf.DragDrop;
using OblaRo.ViewModels;
using OblaRo.ViewModels.MediaTrees;
using OblaRo.Windows.Views;

namespace OblaRo.Views.MediaTrees
{
	[ServiceRegistration( ServiceInstanceScope.Singleton )]
	public partial class DesignationsTabView : TabItemViewBase<IDesignationsTabViewModel>
	{
		public DesignationsTabView()
		{
			this.InitializeComponent();
		}
	}
}
