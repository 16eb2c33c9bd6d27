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

	private RemoveDesignationOverlapsViewModel? Model => ViewModel as RemoveDesignationOverlapsViewModel;

	/// <summary>
	/// The priorities load after the dialog appears and move in place; their list raises its own
	/// change events (not WPF's), so the list box re-reads it on each change.
	/// </summary>
	public override void OnViewModelAttached(IRemoveDesignationOverlapsViewModel viewModel) {
		base.OnViewModelAttached(viewModel);
		if (viewModel is RemoveDesignationOverlapsViewModel model) {
			model.HighlighterPriorities.ItemsChanged += (_, _) => Dispatcher.InvokeAsync(PriorityList.Items.Refresh);
		}
	}

	private void HandleMoveUpClick(object sender, RoutedEventArgs e) => Model?.MoveSelectedHighlighterUp();

	private void HandleMoveDownClick(object sender, RoutedEventArgs e) => Model?.MoveSelectedHighlighterDown();

	private void HandleResetClick(object sender, RoutedEventArgs e) => Model?.ResetHighlighterPriority();
}
