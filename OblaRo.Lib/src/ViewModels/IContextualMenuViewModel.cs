namespace OblaRo.ViewModels;

/// <summary>
/// An interface to a view-providing model that shows context potential options for a particular item.
/// </summary>
public interface IContextualMenuViewModel : IViewModel
{
	/// <summary>
	/// Performs any remaining time-intensive logic needed for the menu.
	/// </summary>
	/// <returns>True if a non-empty context menu is ready to show; otherwise, false.</returns>
	bool PrepareForShow();

	/// <summary>
	/// Gets the view model targeted by this object's logic.
	/// </summary>
	IViewModel Target { get; }
}
