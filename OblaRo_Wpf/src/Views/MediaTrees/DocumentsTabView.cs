/*
 * Tab view code-behind for the documents tab view model, marked for singleton registration; the
 * constructor only loads its XAML.
 */
using System.Windows;
using GongSolutions.Wpf.DragDrop;
using OblaRo.ViewModels;
using OblaRo.ViewModels.MediaTrees;
using OblaRo.Windows.Views;

namespace OblaRo.Views.MediaTrees
{
	[ServiceRegistration( ServiceInstanceScope.Singleton )]
	public partial class DocumentsTabView : TabItemViewBase<IDocumentsTabViewModel>
	{
		public DocumentsTabView()
		{
			this.InitializeComponent();
		}
	}
}
