namespace OblaRo.ViewModels;

/// <summary>
/// An interface for a view-providing model that displays a prompt for a user to input an answer.
/// </summary>
public interface IMessageBoxViewModel : IMessageBoxConfig, IYesNoCancelCaptionConfig, IOkCancelCaptionConfig, IDialogViewModel
{
	/// <summary>
	/// Configures the display of the model.
	/// </summary>
	/// <param name="config">The configuration information.</param>
	void Configure(IMessageBoxConfig config);

	/// <summary>
	/// Configures the display of the model.
	/// </summary>
	/// <param name="message">The primary message.</param>
	/// <param name="title">An optional title to appear in the tile bar.</param>
	/// <param name="yesCaption">An optional caption for the Yes button.</param>
	/// <param name="noCaption">An optional caption for the No button.</param>
	/// <param name="cancelCaption">An optional caption for the Cancel button.</param>
	void Configure(string message, string title = null, string yesCaption = null, string noCaption = null, string cancelCaption = null);

	/// <summary>
	/// Asynchronously shows the dialog.
	/// </summary>
	/// <param name="message">The primary message.</param>
	/// <param name="title">An optional title to appear in the title bar.</param>
	/// <param name="yesCaption">An optional caption for the Yes button.</param>
	/// <param name="noCaption">An optional caption for the No button.</param>
	/// <param name="cancelCaption">An optional caption for the Cancel button.</param>
	/// <param name="buttonOrder">An enumeration member indicating a generic button order.</param>
	/// <returns>A task that returns a result.</returns>
	Task<DialogResult> ShowDialog(
		string message,
		string title = null,
		string yesCaption = null,
		string noCaption = null,
		string cancelCaption = null,
		MessageBoxButtonOrder buttonOrder = MessageBoxButtonOrder.CancelNoYes);

	/// <summary>
	/// Shows the dialog until the given action is completed.
	/// </summary>
	/// <param name="action">The action or operation.</param>
	/// <param name="doNotAutoHideButtons">A value indicating whether to not auto-hide buttons after 1 second.</param>
	/// <returns>A basic task.</returns>
	Task ShowUntilCompleted(Action action, bool doNotAutoHideButtons = false);

	/// <summary>
	/// Shows the dialog until the given task is completed.
	/// </summary>
	/// <param name="task">The task (ideally not running).</param>
	/// <param name="doNotAutoHideButtons">A value indicating whether to not auto-hide buttons after 1 second.</param>
	/// <returns>A basic task.</returns>
	Task ShowUntilCompleted(Task task, bool doNotAutoHideButtons = false);

	/// <summary>
	/// The text of the dialog's link; a blank link is hidden.
	/// </summary>
	string Link { get; set; }

	/// <summary>
	/// Run when the link is clicked; without one, the link opens as a web address.
	/// </summary>
	Action? LinkAction { get; set; }
}
