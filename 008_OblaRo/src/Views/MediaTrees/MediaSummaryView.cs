using OblaRo.ViewModels.MediaTrees;
using OblaRo.Windows.Views;

namespace OblaRo.Views.MediaTrees
{
	[ServiceRegistration( ServiceInstanceScope.Singleton )]
	public partial class MediaSummaryView : ViewBase<IMediaSummaryViewModel>
	{
		/// <summary>
		/// Singleton view; InitializeComponent loads the XAML that uses the category template
		/// selector.
		/// </summary>
		public MediaSummaryView()
		{
			this.InitializeComponent();
		}
	}
}
