/*
 * Import dialog view; the constructor loads the XAML markup, and the abstract base types the
 * dialog to IImportViewModel.
 */
using System.Windows.Controls;
using OblaRo.ViewModels;
using OblaRo.Views;

namespace OblaRo.Windows.Views
{
	[ServiceRegistration]
	public partial class ImportView : ImportViewBase
	{
		public ImportView()
		{
			this.InitializeComponent();
		}
	}

	public abstract class ImportViewBase : DialogViewBase<IImportViewModel>
	{
	}
}
