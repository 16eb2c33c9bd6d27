using System.Windows;
using System.Windows.Controls;
using OblaRo.ViewModels;
using OblaRo.Views;

namespace OblaRo.Windows.Views
{
	[ServiceRegistration]
	public partial class TextPromptDialogView : TextPromptDialogViewBase
	{
		public TextPromptDialogView()
		{
			this.InitializeComponent();
		}

		/// <summary>
		/// Async void is required by the event signature; exceptions after the await are not
		/// observed by the caller.
		/// </summary>
		private async void ValueField_GotFocus(object sender, RoutedEventArgs e)
		{
			//HACK for some reason the SelectAll doesn't work if it's called inmediatelly from here...
			await System.Threading.Tasks.Task.Delay(100);

			// Runs after a 100 ms delay on the UI context, so focus may already have moved
			// elsewhere when the selection is applied.
			this.ValueField.SelectAll();
		}
	}

	/// <summary>
	/// Closed generic base for the XAML root; the prompt's view model must implement
	/// ITextPromptDialogViewModel.
	/// </summary>
	public abstract class TextPromptDialogViewBase : DialogViewBase<ITextPromptDialogViewModel>
	{
	}
}
