namespace OblaRo.ViewModels;

/// <summary>
/// An interface for a view model that can disengage whatever worker object it currently has.
/// </summary>
public interface ICloseableViewModel : IViewModel
{
	/// <summary>
	/// Attempts to close this model by evaluating the condition needed to allow closure. False if
	/// unable to close.
	/// </summary>
	Task<bool> TryClose();

	/// <summary>
	/// Marks this model as being in the process of closing.
	/// </summary>
	void ViewClosed();

	/// <summary>
	/// Gets a value indicating whether this model is in the process of closing.
	/// </summary>
	bool IsClosing { get; }

	/// <summary>
	/// Gets a value indicating whether a request to close this model has been made.
	/// </summary>
	bool IsCloseRequested { get; }

	/// <summary>
	/// Gets the task that represents this view model's first appearance.
	/// </summary>
	Task AppearedTask { get; }
}
