using MvvmCross.ViewModels;

namespace OblaRo.ViewModels;

/// <summary>
/// An interface for a view model that serves as a specialized window that operates as asynchronous dialog.
/// </summary>
public interface IDialogViewModel<TResult> : IWindowViewModel, IMvxViewModelResult<TResult>
{
	/// <summary>
	/// Shows this dialog.
	/// </summary>
	Task<TResult> ShowDialog();

	/// <summary>
	/// Attempts to close this dialog with the given result.
	/// </summary>
	Task<bool> TryClose(TResult result);

	/// <summary>
	/// Gets the result of this dialog.
	/// </summary>
	TResult Result { get; }
}

/// <summary>
/// A dialog that closes with a yes, no or cancel result, with a caption for each button.
/// </summary>
public interface IDialogViewModel : IDialogViewModel<DialogResult>, IYesNoCancelCaptionConfig
{
}
