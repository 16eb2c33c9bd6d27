/*
 * Keeps each child's Parent in step with the list's owner after every applied change: added
 * children that implement IChild<TOwner> get Owner as Parent, and removed ones lose it. The
 * protected constructors assign no Owner.
 */
using System;
using System.Linq;

namespace OblaRo.Collections;

[Serializable]
public class ChildList<TOwner, TChild> : ObservableList<TChild>, IHasOwner<TOwner>, IHasOwner
	where TOwner : class, IParent
	where TChild : class, IChild
{
	#region Construction

	public ChildList(TOwner owner)
	{
		Owner = owner;
	}

	public ChildList(TOwner owner, Func<IndexedList<TChild>, ListIndex<TChild>> indexFactory)
		: this(indexFactory)
	{
		Owner = owner;
	}

	protected ChildList()
		: base()
	{
	}

	protected ChildList(Func<IndexedList<TChild>, ListIndex<TChild>> indexFactory)
		: base(indexFactory)
	{
	}

	#endregion

	#region Methods

	protected override void OnEndChanging(ICollectionChanges<TChild> items)
	{
		base.OnEndChanging(items);

		foreach (var item in items.Removed.OfType<IChild<TOwner>>())
		{
			// A removed child is cleared only while it still points at this owner, so a child
			// already moved under another owner keeps its new parent.
			if (item.Parent == this.Owner)
			{
				item.Parent = null;
			}
		}

		// Removed items are handled before added ones, so an item both removed and added in one
		// change ends with Parent set to Owner.
		foreach (var item in items.Added.OfType<IChild<TOwner>>())
		{
			item.Parent = this.Owner;
		}
	}

	#endregion

	#region Explicits

	object? IHasOwner.Owner => Owner;

	#endregion

	#region Properties

	/// <summary>
	/// Gets the owning object which contains this collection (or null if no owner was assigned)
	/// </summary>
	public TOwner Owner { get; }

	#endregion
}
