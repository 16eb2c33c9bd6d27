namespace OblaRo.Collections;

public class ItemChange<T>: ItemChange
{
    public ItemChange(T item, ItemChangeType change, int previousIndex, int currentIndex)
        : base(item, change, previousIndex, currentIndex)
    {
        Item = item;
    }

    /// <inheritdoc />
    public override ItemChange ChangeIndex(int newIndex, bool doNotChangePreviousIndex = false)
    {
        // With doNotChangePreviousIndex the original old position is kept, which turns a
        // remove+add into one move from where the item was removed.
        return new ItemChange<T>(
            Item,
            ItemChangeType.ChangeIndex,
            doNotChangePreviousIndex ? PreviousIndex : CurrentIndex,
            newIndex);
    }

    /// <summary>
    /// Hides the base object-typed Item so typed callers get T; both hold the same item.
    /// </summary>
    public new T Item { get; }
}

public abstract class ItemChange
{
    /// <summary>
    /// Defines a scenario in which an item was added, removed or changed its index in a collection.
    /// </summary>
    public enum ItemChangeType
    {
        Remove = 1,
        Add,
        ChangeIndex
    }

    public abstract ItemChange ChangeIndex(int newIndex, bool doNotChangePreviousIndex = false);

    protected ItemChange(object item, ItemChangeType change, int previousIndex, int currentIndex)
    {
        // Values outside the enum skip validation here and are only rejected when
        // CollectionChanges reads them.
        switch (change)
        {
            // Remove needs a known old position and no new one (-1).
            case ItemChangeType.Remove:
                Guard.IsBetween(0, int.MaxValue, previousIndex, nameof(previousIndex));
                Guard.AreEqual(-1, currentIndex, nameof(currentIndex));
                break;

            // Add has no old position (-1) and needs a new one.
            case ItemChangeType.Add:
                Guard.AreEqual(-1, previousIndex, nameof(previousIndex));
                Guard.IsBetween(0, int.MaxValue, currentIndex, nameof(currentIndex));
                break;

            // An index change needs both positions to be non-negative.
            case ItemChangeType.ChangeIndex:
                Guard.IsBetween(0, int.MaxValue, previousIndex, nameof(previousIndex));
                Guard.IsBetween(0, int.MaxValue, currentIndex, nameof(currentIndex));
                break;
        }

        Item = item;
        Change = change;
        PreviousIndex = previousIndex;
        CurrentIndex = currentIndex;
    }

    public override string ToString()
    {
        // Adds the hash code in hex so equal-looking entries can be told apart in debug output.
        return $"{{{Change} {Item}; {GetHashCode():X8}}}";
    }

    public static ItemChange<T> Add<T>(T item, int index)
    {
        return new ItemChange<T>(item, ItemChangeType.Add, -1, index);
    }

    public static ItemChange<T> Remove<T>(T item, int index)
    {
        return new ItemChange<T>(item, ItemChangeType.Remove, index, -1);
    }

    public static ItemChange<T> ChangeIndex<T>(T item, int oldIndex, int newIndex)
    {
        return new ItemChange<T>(item, ItemChangeType.ChangeIndex, oldIndex, newIndex);
    }

    public static CollectionChanges<T> Adds<T>(IReadOnlyArray<T> items)
    {
        return new CollectionChanges<T>(
            items.Select((n, i) => Add(n, i)).ToArray());
    }

    public static CollectionChanges Adds(IReadOnlyArray items)
    {
        var count = items.Count;
        return new CollectionChanges(
            items.Cast<object>().Select((n, i) => new ItemChange<object>(n, ItemChangeType.Add, -1, i))
                .ToArray(count).AsReadOnlyArray());
    }

    public static CollectionChanges<T> Removes<T>(IReadOnlyArray<T> items)
    {
        return new CollectionChanges<T>(
            items.Select((n, i) => Remove(n, i)).ToArray());
    }

    public static CollectionChanges Removes(IReadOnlyArray items)
    {
        var count = items.Count;
        return new CollectionChanges(
            items.Cast<object>().Select((n, i) => new ItemChange<object>(n, ItemChangeType.Remove, i, -1))
                .ToArray(count).AsReadOnlyArray());
    }

    public object Item { get; }
    public ItemChangeType Change { get; }

    /// <summary>
    /// Represents the position of this item before the change was made.
    /// For insertions, this value is -1, as the item does not exist in the collection yet.
    /// </summary>
    public int PreviousIndex { get; }

    /// <summary>
    /// Represents the position of this item after the change was made.
    /// For removed items, this value is -1, as the item no longer exists in the collection.
    /// </summary>
    public int CurrentIndex { get; }
}

public static class ItemChangeExtensions
{
    /// <summary>
    /// The changes that add each item, at its index in the array.
    /// </summary>
    public static CollectionChanges<T> Adds<T>(this IReadOnlyArray<T> items) => ItemChange.Adds(items);

    public static ICollectionChanges<T> ToCollectionChanges<T>(this IReadOnlyCollection<ItemChange<T>> changes)
    {
        return new CollectionChanges<T>(changes);
    }

    public static ICollectionChanges ToCollectionChanges(this IReadOnlyCollection<ItemChange> changes)
    {
        return new CollectionChanges(changes);
    }
}
