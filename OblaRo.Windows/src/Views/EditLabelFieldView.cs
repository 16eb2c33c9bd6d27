/*
 * Dialog view for editing a label field; the constructor loads its XAML markup, and the abstract
 * base fixes the view model type to IEditLabelFieldViewModel.
 */
using System.Windows.Controls;
using OblaRo.ViewModels;
using OblaRo.Views;

namespace OblaRo.Windows.Views
{
	[ServiceRegistration]
	public partial class EditLabelFieldView : EditLabelFieldViewBase
	{
		public EditLabelFieldView()
		{
			InitializeComponent();
		}
	}

	public abstract class EditLabelFieldViewBase : DialogViewBase<IEditLabelFieldViewModel>
	{
	}
}
