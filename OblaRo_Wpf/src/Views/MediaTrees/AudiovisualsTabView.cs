/*
 * Tab view code-behind typed to the audiovisuals tab view model; the constructor only loads its
 * XAML.
 */
using GongSolutions.Wpf.DragDrop;
using OblaRo.ViewModels;
using OblaRo.ViewModels.MediaTrees;

namespace OblaRo.Views.MediaTrees
{
	[ServiceRegistration( ServiceInstanceScope.Singleton )]
	public partial class AudiovisualsTabView : TabItemViewBase<IAudiovisualsTabViewModel>
	{
		public AudiovisualsTabView()
		{
			this.InitializeComponent();
		}
	}
}
