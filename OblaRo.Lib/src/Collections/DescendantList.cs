/*
 * Extends the child list with a flattened, read-only view of every descendant: the direct children
 * followed by each child's own descendants or children. The view is rebuilt after each change to
 * this list and whenever a child's own collection raises a change, and any difference from the
 * previous view is raised through DescendantCollectionChanged. Change handling is sealed here and
 * exposed through the Override hooks, so the notifier suspension added when a change ends is
 * always removed when the collection-changed step runs.
 */
using System;
using System.Linq;

namespace OblaRo.Collections;

[Serializable]
public class DescendantList<TOwner, TChild, TDescendant> : ChildList<TOwner, TChild>
	where TOwner : class, IParent
	where TChild : class, TDescendant
	where TDescendant : class, IChild
{
	#region Events

	public event EventHandler<CollectionChangeEventArgs<TDescendant>>? DescendantCollectionChanged;

	#endregion

	#region Variables

	private IReadOnlyArray<TDescendant> _descendants = ReadOnlyArray<TDescendant>.Empty;

	#endregion

	#region Construction

	public DescendantList(TOwner owner)
		: base(owner)
	{
	}

	public DescendantList(TOwner owner, Func<IndexedList<TChild>, ListIndex<TChild>> indexFactory)
		: base(owner, indexFactory)
	{
	}

	protected DescendantList()
		: base()
	{
	}

	protected DescendantList(Func<IndexedList<TChild>, ListIndex<TChild>> indexFactory)
		: base(indexFactory)
	{
	}

	#endregion

	#region Methods

	/// <summary>
	/// Slot 0 holds the children themselves and slot x the subtree of the xth child; with two
	/// children, the first childless and the second an ancestor of three, the composite lists 2 + 0
	/// + 3 = 5 items.
	/// </summary>
	protected virtual void RebuildDescendants(IReadOnlyArray<TChild> children)
	{
		var computedDescendants = new IReadOnlyArray<TDescendant>[children.Count + 1];
		computedDescendants[0] = children;

		int x = 0;

		foreach (var child in children)
		{
			++x;

			if (!child.HasChildren)
			{
				computedDescendants[x] = ReadOnlyArray<TDescendant>.Empty;
			}
			else if (child is IAncestor<TDescendant> grandChildren)
			{
				computedDescendants[x] = grandChildren.Descendants;
			}
			else if (child is IParent<TDescendant> children2)
			{
				computedDescendants[x] = children2.Children;
			}
		}

		this.Descendants = new CompositeReadOnlyArray<TDescendant>(
			computedDescendants,
			true);
	}

	protected virtual void OnBeginChangingOverride(ICollectionBuilder<TChild> items) { }
	protected virtual void OnEndChangingOverride(ICollectionChanges<TChild> changes) { }
	protected virtual void OnCollectionChangedOverride(ICollectionChanges<TChild> changes) { }

	protected sealed override void OnBeginChanging(ICollectionBuilder<TChild> items)
	{
		OnBeginChangingOverride(items);
	}

	/// <summary>
	/// Suspends the notifier before the base assigns parents, so the Descendants change raised by
	/// the rebuild waits until OnCollectionChanged lifts the suspension.
	/// </summary>
	protected sealed override void OnEndChanging(ICollectionChanges<TChild> changes)
	{
		this.Notifier.AddSuspension();

		base.OnEndChanging(changes);

		// An IAncestor is hooked through its descendant event in preference to its child event,
		// matching the choice RebuildDescendants makes, so each child is subscribed once.
		foreach (var item in changes.Added)
		{
			if (item is IAncestor grandChildren)
			{
				grandChildren.DescendantCollectionChanged += HandleItemDescendantsChanged;
			}
			else if (item is IParent children)
			{
				children.ChildCollectionChanged += HandleItemDescendantsChanged;
			}
		}

		// Removed children are unhooked with the same precedence; otherwise a detached child would
		// keep triggering rebuilds of this list.
		foreach (var item in changes.Removed)
		{
			if (item is IAncestor grandChildren)
			{
				grandChildren.DescendantCollectionChanged -= HandleItemDescendantsChanged;
			}
			else if (item is IParent children)
			{
				children.ChildCollectionChanged -= HandleItemDescendantsChanged;
			}
		}

		RebuildDescendants(this.ReadOnly);
		OnEndChangingOverride(changes);
	}

	/// <summary>
	/// Lifts the suspension added in OnEndChanging before the hook and the base run.
	/// </summary>
	protected sealed override void OnCollectionChanged(ICollectionChanges<TChild> changes)
	{
		this.Notifier.RemoveSuspension();
		OnCollectionChangedOverride(changes);
		base.OnCollectionChanged(changes);
	}

	protected virtual void OnDescendantCollectionChanged(ICollectionChanges<TDescendant> changes)
	{ }

	#endregion

	#region Event Handlers

	/// <summary>
	/// Rebuilds the whole view from the current children, whichever child raised the event.
	/// </summary>
	private void HandleItemDescendantsChanged(object? sender, CollectionChangeEventArgs e)
	{
		RebuildDescendants(this.ReadOnly);
	}

	#endregion

	#region Volatile Properties

	public IReadOnlyArray<TDescendant> Descendants
	{
		get => _descendants;
		private set
		{
			var oldValue = _descendants;

			// An unchanged sequence raises nothing, which stops rebuilds triggered by unrelated
			// changes from sending empty notifications.
			if (value.SequenceEqual(oldValue))
			{
				return;
			}

			if (!
				this.Notifier.SetProperty(
					ref _descendants,
					value,
					out _,
					true,
					nameof(Descendants)))
			{
				return;
			}

			// Differences are taken from the new view against the old one, and the hook runs
			// before the public event and the property change.
			var changes = CollectionChanges.CreateFromDifference(value, oldValue);
			OnDescendantCollectionChanged(changes);

			this.Notifier.RaiseEvent(
				DescendantCollectionChanged,
				CollectionChangeEventArgs.Create(changes));

			OnPropertyChanged(nameof(Descendants));
		}
	}

	#endregion
}
