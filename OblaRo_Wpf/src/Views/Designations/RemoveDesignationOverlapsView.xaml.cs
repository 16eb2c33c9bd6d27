/*
 * Code-behind for the overlap-removal dialog, whose buttons forward to the view model's
 * highlighter-priority reordering and reset methods.
 */
using System.Windows;
using OblaRo.ViewModels.Designations;

namespace OblaRo.Views.Designations;

[ServiceRegistration]
public partial class RemoveDesignationOverlapsView
: RemoveDesignationOverlapsViewBase {

	/// <summary>
	/// InitializeComponent builds the radio buttons and preview tree declared in XAML.
	/// </summary>
	public RemoveDesignationOverlapsView() {
		InitializeComponent();
	}

	/// <summary>
	/// Is null when no view model is attached or it is another implementation of the interface, so
	/// each handler then does nothing.
	/// </summary>
	private RemoveDesignationOverlapsViewModel? Model => ViewModel as RemoveDesignationOverlapsViewModel;

	private void HandleMoveUpClick(object sender, RoutedEventArgs e) => Model?.MoveSelectedHighlighterUp();

	private void HandleMoveDownClick(object sender, RoutedEventArgs e) => Model?.MoveSelectedHighlighterDown();

	private void HandleResetClick(object sender, RoutedEventArgs e) => Model?.ResetHighlighterPriority();
}
