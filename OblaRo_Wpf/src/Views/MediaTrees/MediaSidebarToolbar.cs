namespace OblaRo.Views.MediaTrees
{
	public partial class MediaSidebarToolbar : System.Windows.Controls.Grid
	{
		/// <summary>
		/// Grid toolbar of a media sidebar (its Add button), bound to the sidebar's view model; InitializeComponent loads its XAML.
		/// </summary>
		public MediaSidebarToolbar()
		{
			this.InitializeComponent();
		}

		private void HandleAddClick(object sender, System.Windows.RoutedEventArgs e) =>
			(this.DataContext as OblaRo.ViewModels.MediaTrees.IMediaSidebarViewModel)?.HandleAddClick();
	}
}
