namespace OblaRo.ViewModels;

/// <summary>
/// An interface to an object based on a non-view object.
/// </summary>
public interface IItemViewModel : ISelectable
{
	/// <summary>
	/// Occurs when contents of the item have changed.
	/// </summary>
	event EventHandler<ChangeEventArgs> ItemChanged;

	/// <summary>
	/// Occurs when this view model should be brought into view.
	/// </summary>
	event EventHandler<BringIntoViewRequestEventArgs> BringIntoViewRequested;

	/// <summary>
	/// Requests that this view model should be brought into view.
	/// </summary>
	void BringIntoView(bool toTop = false);

	/// <summary>
	/// Gets this view model's item.
	/// </summary>
	object Item { get; }

	/// <summary>
	/// Gets a value indicating whether an item has been assigned for this model.
	/// </summary>
	bool HasItem { get; }
}

/// <summary>
/// An interface to an object based on another item.
/// </summary>
/// <typeparam name="TItem">The item type referenced.</typeparam>
public interface IItemViewModelBase<TItem> : IItemViewModel
	where TItem: class
{
	/// <summary>
	/// Gets or sets the item targeted by this model.
	/// </summary>
	new TItem Item { get; set; }
}

/// <summary>
/// A view model of an item of type TItem.
/// </summary>
public interface IItemViewModel<TItem> : IItemViewModelBase<TItem>, IViewModel
	where TItem : class
{
}
