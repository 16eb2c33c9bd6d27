using System.Windows.Controls;
using OblaRo;
using OblaRo.ViewModels.Diagnostics;
using MvvmCross.Platforms.Wpf.Views;

namespace OblaRo.Windows.Views.Diagnostics
{
	[ServiceRegistration]
	public partial class DatabaseOptimizeView : ViewBase<IDatabaseOptimizeViewModel>
	{
		public DatabaseOptimizeView()
		{
			// Builds the XAML tree; lbl_DbPath stays null until this runs.
			InitializeComponent();
		}
	}
}
