/*
 * Code-behind for the transcript text editing dialog. It forwards button clicks and key presses to
 * the view model's find, go-to, replace, revert and line or page shift commands. It also scrolls
 * the lines grid whenever the view model raises a change for TranscriptTopLine. Replace, revert
 * and shift calls go through the concrete EditTranscriptTextViewModel, while find and go-to use
 * the interface.
 */
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using OblaRo.Extensions;
using OblaRo.ViewModels.Designations;

namespace OblaRo.Views.Designations;

[ServiceRegistration]
public partial class EditTranscriptTextView
: EditTranscriptTextViewBase {

	public EditTranscriptTextView() {
		InitializeComponent();
	}

	/// <summary>
	/// Null when the attached view model is not the concrete class, so every handler that uses
	/// Model then does nothing.
	/// </summary>
	private EditTranscriptTextViewModel? Model => ViewModel as EditTranscriptTextViewModel;

	/// <summary>
	/// The grid scrolls to the top line the view model asks for (go to page, find).
	/// </summary>
	public override void OnViewModelAttached(IEditTranscriptTextViewModel viewModel) {
		base.OnViewModelAttached(viewModel);
		viewModel.PropertyChanged += HandleViewModelPropertyChanged;
	}

	private void HandleViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e) {
		if (e.PropertyName == nameof(EditTranscriptTextViewModel.TranscriptTopLine)) {
			// Scrolling is queued on the dispatcher rather than run inline, and TranscriptTopLine
			// is read again when the queued work runs. The scroll is skipped when that line is not
			// one of the grid's items.
			Dispatcher.InvokeAsync(() => {
				if (Model?.TranscriptTopLine is { } line && LinesGrid.Items.Contains(line)) {
					LinesGrid.ScrollIntoView(line);
				}
			});
		}
	}

	private void HandleFindNextClick(object sender, RoutedEventArgs e) => ViewModel?.FindNext();

	private void HandleFindPreviousClick(object sender, RoutedEventArgs e) => ViewModel?.FindPrevious();

	private void HandleReplaceClick(object sender, RoutedEventArgs e) => Model?.Replace();

	private void HandleReplaceAndFindNextClick(object sender, RoutedEventArgs e) => Model?.ReplaceAndFindNext();

	private void HandleReplaceAllClick(object sender, RoutedEventArgs e) => Model?.ReplaceAll();

	private void HandleRevertClick(object sender, RoutedEventArgs e) => Model?.RevertText();

	/// <summary>
	/// The shift tasks are not awaited here. Each one is passed to HandleFaulted with the UI log
	/// aspect, and the same holds for the three handlers below.
	/// </summary>
	private void HandleShiftLinesBackwardClick(object sender, RoutedEventArgs e) => Model?.ShiftLineNumbersBackward().HandleFaulted(LogAspect.UI);

	private void HandleShiftLinesForwardClick(object sender, RoutedEventArgs e) => Model?.ShiftLineNumbersForward().HandleFaulted(LogAspect.UI);

	private void HandleShiftPagesBackwardClick(object sender, RoutedEventArgs e) => Model?.ShiftPageNumbersBackward().HandleFaulted(LogAspect.UI);

	private void HandleShiftPagesForwardClick(object sender, RoutedEventArgs e) => Model?.ShiftPageNumbersForward().HandleFaulted(LogAspect.UI);

	#region UI Event Handlers

	private void GoToText_PreviewKeyDown(object sender, KeyEventArgs e) {
		// Both Space and Return jump to the page typed in the go-to box.
		if (e.Key == Key.Space || e.Key == Key.Return) {
			ViewModel?.GoToSelectedPage();
		}
	}

	private void SearchText_PreviewKeyDown(object sender, KeyEventArgs e) {
		// Key.Enter and Key.Return share one value in WPF, so this single key runs FindNext.
		if (e.Key == Key.Enter || e.Key == Key.Return) {
			ViewModel?.FindNext();
		}
	}

	private async void GoToText_GotFocus(object sender, RoutedEventArgs e) {
		// the delay is needed because GotFocus is called before MouseDown
		// which causes the SelectAll() to get undone in the mouse down handler
		await Task.Delay( 100 );
		(sender as TextBox)?.SelectAll();
	}

#endregion
}
