/*
 * A concrete item view model for a class item, with constructors for a fixed display name, a name
 * generator, or no name at all. Its lifecycle overrides only call the base and are sealed, so
 * subclasses cannot hook them.
 */
namespace OblaRo.ViewModels;

public class ItemViewModel<T> : ItemViewModelBase<T>, IItemViewModel<T> where T : class
{
	public ItemViewModel(IViewModelContext viewModelContext) : base(viewModelContext)
	{
		DisplayName = null;
	}

	/// <summary>
	/// Chains through the item constructor, which clears DisplayName, and then sets the given name.
	/// </summary>
	public ItemViewModel(T item, string displayName, IViewModelContext viewModelContext) : this(item, viewModelContext)
	{
		DisplayName = displayName;
	}

	public ItemViewModel(T item, Func<T, string> displayNameGenerator, IViewModelContext viewModelContext) : this(
		item, viewModelContext)
	{
		// The name is cleared so the getter falls back to the generator built from the item.
		DisplayName = null;
		DisplayNameGenerator = displayNameGenerator;
	}

	public ItemViewModel(T item, IViewModelContext viewModelContext) : base(viewModelContext)
	{
		DisplayName = null;
		Item = item;
	}



	/// <summary>
	/// Another view model counts as equivalent only if it is an ItemViewModelBase of the same item
	/// type and passes the base equivalence check.
	/// </summary>
	public bool IsEquivalent(IItemViewModel other) =>
		other is ItemViewModelBase<T> o && base.IsEquivalent(o);

	protected sealed override void OnViewAppeared()
	{
		base.OnViewAppeared();
	}

	protected sealed override void OnViewAppearing()
	{
		base.OnViewAppearing();
	}

	protected sealed override void OnViewDisappeared()
	{
		base.OnViewDisappeared();
	}

	protected sealed override void OnViewDisappearing()
	{
		base.OnViewDisappearing();
	}
}
