namespace OblaRo.Views.MediaTrees
{
	public partial class MediaSidebarToolbar : System.Windows.Controls.Grid
	{
		/// <summary>
		/// Plain Grid toolbar with no view model; InitializeComponent loads its XAML.
		/// </summary>
		public MediaSidebarToolbar()
		{
			this.InitializeComponent();
		}
	}
}
