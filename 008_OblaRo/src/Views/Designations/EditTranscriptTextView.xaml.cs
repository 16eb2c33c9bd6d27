using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace OblaRo.Views.Designations;

[ServiceRegistration]
public partial class EditTranscriptTextView
: EditTranscriptTextViewBase {

	public EditTranscriptTextView() {
		InitializeComponent();
	}

	#region UI Event Handlers

	/// <summary>
	/// Space or Return jumps to the entered page. Handled stays false, so the key still reaches the
	/// text box.
	/// </summary>
	private void GoToText_PreviewKeyDown(object sender, KeyEventArgs e) {
		if (e.Key == Key.Space || e.Key == Key.Return) {
			ViewModel?.GoToSelectedPage();
		}
	}

	/// <summary>
	/// Enter finds the next match. Key presses do nothing until a view model is attached.
	/// </summary>
	private void SearchText_PreviewKeyDown(object sender, KeyEventArgs e) {
		if (e.Key == Key.Enter || e.Key == Key.Return) {
			ViewModel?.FindNext();
		}
	}

	/// <summary>
	/// Selects the whole entry on focus, so a typed page number replaces the old one.
	/// </summary>
	private async void GoToText_GotFocus(object sender, RoutedEventArgs e) {
		// the delay is needed because GotFocus is called before MouseDown
		// which causes the SelectAll() to get undone in the mouse down handler
		await Task.Delay( 100 );
		(sender as TextBox)?.SelectAll();
	}

#endregion
}
