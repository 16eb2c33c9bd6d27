/*
 * Wraps one item in a view model that gives a display name, selection state, bind and unbind hooks
 * and bring-into-view requests. A name set explicitly takes precedence; otherwise the name is
 * built from the item by a generator that defaults to the item's ToString. Changing Item unbinds
 * the old item, calls OnItemChanged, binds the new one, raises ItemChanged with both, then
 * notifies DisplayName, HasItem and Item. IsSelected cannot be turned on while IsSelectable is
 * false, and turning IsSelectable off clears IsSelected.
 */
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Utils;

namespace OblaRo.ViewModels;

public abstract class ItemViewModelBase<TItem> : ViewModelBase, IItemViewModelBase<TItem> where TItem : class
{
	public event EventHandler<ChangeEventArgs>? ItemChanged;

	private Func<TItem, string?> _displayNameGenerator = DefaultDisplayNameGenerator;
	private TItem? _item = null;
	private bool _isSelectable = true;
	private bool _isSelected = false;

	public event EventHandler<BringIntoViewRequestEventArgs>? BringIntoViewRequested;



	protected ItemViewModelBase(IViewModelContext viewModelContext) : base(viewModelContext) { }

	protected ItemViewModelBase(TItem item, string displayName, IViewModelContext viewModelContext) :
		this(item, viewModelContext)
	{
		DisplayName = displayName;
	}

	protected ItemViewModelBase(TItem item, Func<TItem, string> displayNameGenerator,
		IViewModelContext viewModelContext) :
		this(item, viewModelContext)
	{
		// The name is cleared so DisplayName comes from the generator.
		DisplayName = null;
		DisplayNameGenerator = displayNameGenerator;
	}

	protected ItemViewModelBase(TItem item, IViewModelContext viewModelContext) : base(viewModelContext)
	{
		DisplayName = null;
		Item = item;
	}



	public override string ToString() => DisplayName ?? base.ToString();

	public override bool IsEquivalent(object? other, Tolerance tolerance)
	{
		if (other is not ItemViewModelBase<TItem> o)
		{
			return false;
		}

		// Equivalence asks the item through TryCheckEquivalence first; when that gives no answer,
		// it falls back to Equals, so two null items are equivalent.
		if (Item.TryCheckEquivalence(o.Item, tolerance, out bool isOtherItemEquivalent))
		{
			return isOtherItemEquivalent;
		}

		return Equals(Item, o.Item);
	}

	public virtual void BringIntoView(bool toTop = false)
	{
		RaiseBringIntoViewRequested(this, toTop);
	}

	protected override IEnumerable<NotifySuspensionScope> PropagateSuspension()
	{
		// An item implementing INotify has its own notifications suspended along with this view
		// model; for any other item the null scope is filtered out.
		return base.PropagateSuspension().Append((Item as INotify)?.BeginNotifySuspensionScope()).WhereNotNull();
	}

	protected void RaiseBringIntoViewRequested(ItemViewModelBase<TItem> item, bool toTop) =>
		Notifier.RaiseEvent(BringIntoViewRequested, new(item, toTop));

	protected virtual void BindItem(TItem item)
	{ }

	protected virtual void UnbindItem(TItem item)
	{ }

	protected virtual void OnItemChanged()
	{ }

	/// <summary>
	/// A null item, or a ToString that returns null, gives an empty string.
	/// </summary>
	private static string? DefaultDisplayNameGenerator(TItem item) => item?.ToString() ?? string.Empty;

	protected Func<TItem, string?> DisplayNameGenerator
	{
		get => _displayNameGenerator;
		set
		{
			if (!Notifier.SetProperty(ref _displayNameGenerator, value))
			{
				return;
			}

			OnPropertyChanged(nameof(DisplayName));
			OnPropertyChanged(nameof(DisplayNameGenerator));
		}
	}

	public sealed override string? DisplayName
	{
		// An explicit name wins; otherwise the generator runs on each read, so the name follows
		// the current item.
		get => base.DisplayName ?? DisplayNameGenerator?.Invoke(Item);
		set => base.DisplayName = value;
	}

	public TItem? Item
	{
		get => _item;
		set
		{
			// The old item is unbound before OnItemChanged runs and the new item is bound after
			// it, so handlers never see both bound at once.
			if (!Notifier.SetProperty(ref _item, value, out var oldItem))
			{
				return;
			}

			if (oldItem is not null)
			{
				UnbindItem(oldItem);
			}

			OnItemChanged();

			if (value is not null)
			{
				BindItem(value);
			}

			Notifier.RaiseEvent(ItemChanged, new(value, oldItem));

			OnPropertyChanged(nameof(DisplayName));
			OnPropertyChanged(nameof(HasItem));
			OnPropertyChanged(nameof(Item));
		}
	}

	object? IItemViewModel.Item => Item;

	public bool HasItem => (_item is not null);

	public bool IsSelectable
	{
		get => _isSelectable;
		set
		{
			if (!Notifier.SetProperty(ref _isSelectable, value))
			{
				return;
			}

			// Making an item unselectable also clears its selection, so no selected item remains
			// unselectable.
			if (!value && IsSelected)
			{
				IsSelected = false;
			}

			OnPropertyChanged(nameof(IsSelectable));
		}
	}

	public bool IsSelected
	{
		get => _isSelected;
		set
		{
			// Turning selection on is ignored for an unselectable item; turning it off is always
			// allowed.
			if (value && !IsSelectable)
			{
				return;
			}

			Notifier.SetProperty(ref _isSelected, value);
		}
	}
}
