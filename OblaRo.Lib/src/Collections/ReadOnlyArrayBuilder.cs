using System.Collections;
using OblaRo.Extensions;

namespace OblaRo.Collections;

/// <summary>
///     Builds a mutable <see cref="ReadOnlyArray{T}" />.
/// </summary>
public class ReadOnlyArrayBuilder<T> : ICollectionBuilder<T>
{
    /// <summary>
    ///     Initializes a new instance of the ReadOnlyArrayBuilder class.
    /// </summary>
    public ReadOnlyArrayBuilder()
        : this(null)
    {
    }

    /// <summary>
    ///     Initializes a new instance of the ReadOnlyArrayBuilder class.
    /// </summary>
    /// <param name="items">The initial items.</param>
    public ReadOnlyArrayBuilder(ICollection<T> items)
        : this(items, null)
    {
    }

    /// <summary>
    ///     Initializes a new instance of the ReadOnlyArrayBuilder class.
    /// </summary>
    /// <param name="items">The initial items.</param>
    /// <param name="owner">The owning collection.</param>
    public ReadOnlyArrayBuilder(ICollection<T> items, IIndexedList owner)
    {
        // The given collection is copied, so later changes to it do not reach this builder.
        _items = items != null ? new List<T>(items) : new List<T>();
        Owner = owner;
    }


    /// <summary>
    /// Hands out a frozen snapshot and the changes recorded since the last mutation. Calling again
    /// with no edits in between returns the same cached pair; the next mutation copies the snapshot
    /// back into a new list, so the snapshot is never modified.
    /// </summary>
    public IReadOnlyArray<T> ToReadOnly(out CollectionChanges<T> changes)
    {
        // Cache items that have been updated but not invalidated.
        var readOnlyItems = _readOnlyItems;
        var readOnlyChanges = _readOnlyChanges;

        // Both caches are set together and cleared together by InvalidateReadOnly, so checking
        // both only succeeds when no edit has happened since the last snapshot.
        if (readOnlyItems != null && readOnlyChanges != null)
        {
            changes = readOnlyChanges;
            return readOnlyItems;
        }

        // The working lists are dropped rather than copied; the snapshot takes ownership of them,
        // and Items and Changes rebuild from the snapshot when needed.
        var items = _items;
        var changesList = _changes;

        // Invalidate items
        _items = null;
        _changes = null;

        _readOnlyItems = items?.AsReadOnlyArray() ?? ReadOnlyArray<T>.Empty;
        _readOnlyChanges = changesList != null ? new CollectionChanges<T>(changesList) : new CollectionChanges<T>();

        changes = _readOnlyChanges;

        return _readOnlyItems;
    }

    public IEnumerator<T> GetEnumerator()
    {
        return ItemsReader.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return GetEnumerator();
    }

    public bool Contains(T item)
    {
        return ItemsReader.Contains(item);
    }

    public void CopyTo(T[] array, int arrayIndex)
    {
        ItemsReader.CopyTo(array, arrayIndex);
    }


    public void CopyTo(Array array, int index)
    {
        if (array is T[] typedArray) CopyTo(typedArray, index);
    }

    public void Add(T item)
    {
        InsertRange(Count, item.AsReadOnlyArrayOf());
    }

    public void Clear()
    {
        RemoveRange(0, Count);
    }

    public bool Remove(T item)
    {
        var index = IndexOf(item);
        if (index < 0) return false;

        RemoveAt(index);
        return true;
    }

    public int IndexOf(T item)
    {
        return ItemsReader.IndexOf(item);
    }

    public void Insert(int index, T item)
    {
        InsertRange(index, item.AsReadOnlyArrayOf());
    }

    public void RemoveAt(int index)
    {
        RemoveRange(index, 1);
    }

    public bool InsertRange(int index, IReadOnlyArray<T> items)
    {
        return ReplaceRange(index, 0, items);
    }

    public bool RemoveRange(int index, int removeCount)
    {
        return ReplaceRange(index, removeCount, ReadOnlyArray<T>.Empty);
    }

    /// <summary>
    /// All inserts and removes go through here. Changes are recorded as removes, then adds, then
    /// index changes for the items that follow, so a view can replay them in order. Returns false
    /// when nothing changed.
    /// </summary>
    public bool ReplaceRange(int index, int removeCount, IReadOnlyArray<T> insert)
    {
        // An empty replace is a no-op, even when index is out of range.
        if (removeCount == 0 && insert.Count == 0) return false;

        // index may equal Count, which means appending at the end.
        Guard.IsBetween(0, Count, index, nameof(index));

        var endIndex = index + removeCount;
        Guard.IsBetween(0, Count, endIndex, nameof(endIndex));

        // Swapping one item for one that matches records nothing. The base ItemsMatch uses
        // default equality.
        if (removeCount == insert.Count
            && removeCount == 1
            && ItemsMatch(insert[0], Items[index]))
            // Not changed
            return false;

        // This compares the whole list with insert, not only the target range, so it only skips
        // the edit when the entire contents would stay the same.
        if (removeCount == insert.Count && Items.SequenceEqual(insert))
            // Not changed
            return false;

        // Clear all items
        if (index == 0 && removeCount == Count && insert.Count == 0)
        {
            // Clearing everything records one Remove per item at its original index and no index
            // changes.
            Changes.AddRange(Items.Select((r, i) => ItemChange.Remove(r, i)));
            Items.Clear();
            InvalidateReadOnly();
            return true;
        }

        // Insert initial items
        if (Count == 0 && index == 0 && removeCount == 0 && insert.Count > 0)
        {
            Items.AddRange(insert);
            foreach (var item in insert)
            {
                Changes.Add(ItemChange.Add(item, index));
                index++;
            }

            InvalidateReadOnly();
            return true;
        }


        if (removeCount > 0)
        {
            var r = index;
            foreach (var item in Items.Skip(index).Take(removeCount))
            {
                Changes.Add(ItemChange.Remove(item, r));
                r++;
            }

            Items.RemoveRange(index, removeCount);
        }

        // After the removal, index may equal the new Count, which means appending.
        Guard.IsBetween(0, Items.Count, index, nameof(index));
        // A subclass may drop some items here, so insertCount can be smaller than insert.Count,
        // and the index shift below uses the real count.
        var items = GetInsertableItems(insert, index);
        var insertCount = items.Count;
        if (insertCount > 0)
        {
            Guard.IsBetween(0, insert.Count, insertCount, nameof(insertCount));
            Items.InsertRange(index, items);

            var i = index;
            foreach (var item in items)
            {
                Changes.Add(ItemChange.Add(item, i));
                i++;
            }
        }

        // Items after the edited range shift by insertCount - removeCount. For example, removing 2
        // and inserting 1 at index 3 moves the old index 5 to 4, the old 6 to 5, and so on.
        if (removeCount != insertCount)
        {
            // Record index change for all items proceeding range
            var r = index + removeCount;
            var i = index + insertCount;
            var c = Items.Count;
            while (i < c)
            {
                Changes.Add(ItemChange.ChangeIndex(Items[i], r, i));
                i++;
                r++;
            }
        }

        // Changes can be left over from earlier edits that are not yet taken, so this only returns
        // false when the change list is empty overall.
        if (Changes.Count == 0) return false;

        InvalidateReadOnly();
        return true;
    }

    /// <summary>
    ///     Replaces items starting at <paramref name="index" />, keeping all items of the current array proceeding the new
    ///     range if there is room to store them.
    /// </summary>
    /// <param name="index">The index to overwrite.</param>
    /// <param name="items">An array of items to overwrite the range starting at <paramref name="index" /> with.</param>
    /// <returns>The next index following the last index overwritten.</returns>
    public int OverwriteRange(int index, IReadOnlyArray<T> items)
    {
        // Starting at 0 with at least Count items replaces the whole list, which bypasses
        // CanSetItem and CanInsertItem.
        var overwriteAll = index == 0 && !(items.Count < Count); // replace all items in array

        Guard.IsBetween(0, Count, index, nameof(index));

        var r = index;
        foreach (var item in items)
        {
            var inRange = r < Count;
            var currentItem = inRange ? Items[r] : default;

            var itemsMatch = inRange && ItemsMatch(item, currentItem);

            // True when there is an item to set at a given index and overwriting existing items
            var overwrite = inRange && (overwriteAll || CanSetItem(item, r));

            // True when there is no item to set at a given index, but there is room to insert it to preserve existing
            // items
            var @insert = !overwrite && r == Count && (overwriteAll || CanInsertItem(item, r));

            if (!overwrite && !insert)
            {
                // A blocked item only moves the position forward when it matches the current one,
                // so the next item is tried at the same slot.
                if (itemsMatch)
                    // We cannot change the item. Because the current item matches the item being
                    // replaced, leave the current item and move on to the next position.
                    r++;

                continue;
            }

            if (overwrite)
            {
                var @out = Items[r];
                // If not setting the item to the same value
                if (!itemsMatch)
                {
                    Items[r] = item;
                    Changes.Add(ItemChange.Remove(@out, r));
                    Changes.Add(ItemChange.Add(item, r));
                }


                r++;
            }
            else
            {
                Items.Add(item);
                Changes.Add(ItemChange.Add(item, r));
                r++;
            }
        }

        // The snapshot is invalidated even if nothing was written.
        InvalidateReadOnly();

        return r;
    }

    /// <summary>
    ///     Removes items at the specified indices.
    /// </summary>
    /// <remarks>If there are contiguous indices, this will perform more efficient range removal.</remarks>
    /// <param name="indices">The indices to remove.</param>
    public bool RemoveIndices(IReadOnlyArray<int> indices)
    {
        if (indices.Count == 0)
            // Not changed
            return false;

        // Sorting then de-duplicating makes idx strictly ascending, which both the
        // contiguous-range shortcut and the single forward pass below rely on.
        var idx = indices
            .OrderBy(i => i)
            .Distinct()
            .ToArray();

        if (idx.IsSequential()) return RemoveRange(idx[0], idx.Length);

        var min = idx.First();
        var max = idx.Last();

        Guard.IsBetween(0, max, min, nameof(min));
        // All indices must be within 0..Count-1. Anything out of range throws before any change is
        // recorded.
        Guard.IsBetween(min, Count - 1, max, nameof(max));

        var i = 0;
        var n = 0;
        var d = 0;
        // d counts the removals made so far, so each kept item after a removed one is recorded as
        // moving down by d. For example, removing 1 and 3 from five items moves 2 to 1 and 4 to 2.
        foreach (var r in Items)
        {
            if (n < idx.Length && i == idx[n])
            {
                Changes.Add(ItemChange.Remove(r, i));
                d++;
                n++;
            }
            else if (d > 0)
            {
                Changes.Add(ItemChange.ChangeIndex(r, i, i - d));
            }

            i++;
        }

        // Removing in descending order keeps the indices of the items still to be removed valid.
        foreach (var index in Enumerable.Reverse(idx)) Items.RemoveAt(index);

        InvalidateReadOnly();

        return true;
    }

    /// <summary>
    ///     Sorts the items using the specified comparison.
    /// </summary>
    /// <param name="sort">The comparison used to order the items.</param>
    public bool Sort(Comparison<T> sort)
    {
        if (Count <= 1)
            // Not changed
            return false;

        // This relies on a Sort extension that also reports the index changes it made.
        Items.Sort(sort, out var changes);
        if (changes.Count == 0) return false;

        Changes.AddRange(changes);
        InvalidateReadOnly();
        return true;
    }


    /// <summary>
    /// Moves items up or down by the specified amount of steps. If the step results in an out of bounds state, the step
    /// will be reduced to the largest possible amount without going out of bounds. Returns false if no items moved.
    /// </summary>
    /// <param name="indices">The indices to shift.</param>
    /// <param name="shiftBy">The number of steps to move the items.</param>
    public bool ShiftItems(IReadOnlyArray<int> indices, int shiftBy)
    {
        if (indices.Count == 0)
            // Not changed
            return false;

        // Moves the selected items by shiftBy as a block, while the unselected items in the
        // affected span fill the slots they leave, keeping their relative order.
        var itemCount = Count;

        // No duplicates, ordered lowest to highest.
        var idx = indices.Distinct().ToArray(indices.Count);
        Array.Sort(idx);

        var n = idx.Length;
        var minIndex = idx[0];
        var maxIndex = idx[n - 1];

        Guard.IsBetween(0, maxIndex, minIndex, nameof(minIndex));
        Guard.IsBetween(minIndex, itemCount - 1, maxIndex, nameof(maxIndex));

        // Step cannot go into negative indices
        if (shiftBy < 0 && minIndex + shiftBy < 0)
            shiftBy = -minIndex;
        // Step cannot exceed the maximum array index
        else if (shiftBy > 0 && maxIndex + shiftBy > itemCount - 1)
            shiftBy = itemCount - 1 - maxIndex;

        // ShiftBy is too small, or all items are in order
        if (shiftBy == 0 || IsSorted) return false;

        // Determine how many items need to move up.
        var startIndex = Math.Min(minIndex, minIndex + shiftBy);
        var endIndex = Math.Max(maxIndex, maxIndex + shiftBy);
        // This is the count of unselected items inside the span. For example, moving {2,3} by +2
        // gives span 2..5, and 5-2-2+1 = 2 items (at 4 and 5) that shift back to 2 and 3.
        var shiftAmount = endIndex - startIndex - n + 1; // Number of items that need to move up from their place
        var shiftIndices = new int[shiftAmount]; // Stores indices of items that needs to move up
        var shiftItems = new T[shiftAmount]; // Stores items that need to move up

        // Stores the items that need to be moved
        var itemsToMove = new T[n];

        // Stores the items in new order
        var newItemsState = new T[n + shiftAmount];

        // Collect all shift information first.
        var i = startIndex;

        var t = 0;
        var k = 0;
        // The first pass only reads, so the second pass can overwrite Items in place without
        // losing anything.
        for (; i <= endIndex; i++)
            if (t < idx.Length && i == idx[t])
            {
                // index i is to be moved later
                itemsToMove[t] = Items[i];
                t++;
            }
            else
            {
                // index i does not contain an item to be moved. However, item at index i has to be moved by an amount
                // indicated by shiftAmount.

                // If the step is positive, we need to remove the items that are shifted down. If the shift is negative,
                // we need to remove the items that are shifted up.
                Guard.IsBetween(0, shiftIndices.Length - 1, k, nameof(k));
                shiftIndices[k] = i; // Store index of item
                shiftItems[k] = Items[i]; // Store the item to be shifted up/down
                k++;
            }

        #region Modify Items List

        i = startIndex;
        t = 0;
        k = 0;
        // Slot i takes the selected item whose original index is i - shiftBy. Otherwise it takes
        // the next unselected item in original order.
        for (; i <= endIndex; i++)
            if (t < idx.Length && i - shiftBy == idx[t])
            {
                // This item needs to step by the amount mentioned in shiftBy
                var item = itemsToMove[t];
                Items[i] = item; // Since we have already iterated, we can overwrite this index
                newItemsState[i - startIndex] = item; // Store this item in the final state array

                Changes.Add(ItemChange.ChangeIndex(item, idx[t], i));
                t++;
            }
            else
            {
                Guard.IsBetween(0, shiftIndices.Length - 1, k, nameof(k));

                // This can only be an item that needs to move up/down by shiftAmount
                var item = shiftItems[k];
                Items[i] = item; // Since we have already iterated, we can overwrite this index
                newItemsState[i - startIndex] = item; // Store this item in the final state array

                Changes.Add(ItemChange.ChangeIndex(item, shiftIndices[k], i));
                k++;
            }

        #endregion

        InvalidateReadOnly();

        return true;
    }

    /// <summary>
    /// Matching decides when a write counts as no change. The base version uses default equality;
    /// subclasses can override it.
    /// </summary>
    protected virtual bool ItemsMatch(T x, T y)
    {
        return EqualityComparer<T>.Default.Equals(x, y);
    }

    /// <summary>
    ///     Determines whether an item can written to the specified index, overwriting any existing item at the given index.
    /// </summary>
    /// <remarks>
    ///     This is used when overwriting a range of items. Examples of why a item might not be settable include a
    ///     readonly list that get be inserted into, but cannot be overwritten.
    /// </remarks>
    /// <param name="item">The item to check.</param>
    /// <param name="index">The index at which the item would be written (overwriting any existing item at this position).</param>
    /// <returns>True if the item can be written; false, otherwise</returns>
    protected virtual bool CanSetItem(T item, int index)
    {
        return true;
    }

    /// <summary>
    ///     Determines whether an item can inserted at the specified index.
    /// </summary>
    /// <remarks>
    ///     This is used when overwriting a range of items. Examples of why a item might not be insertable include a
    ///     fixed set that cannot contain more items than originally specified.
    /// </remarks>
    /// <param name="item">The item to check.</param>
    /// <param name="index">The index at which the item would be inserted.</param>
    /// <returns>True if the item can be inserted; false, otherwise</returns>
    protected virtual bool CanInsertItem(T item, int index)
    {
        return true;
    }

    /// <summary>
    /// Subclasses can filter items here. ReplaceRange checks that the result is no longer than the
    /// input.
    /// </summary>
    protected virtual IReadOnlyArray<T> GetInsertableItems(IReadOnlyArray<T> items, int index)
    {
        return items;
    }

    private void InvalidateReadOnly()
    {
        _readOnlyItems = null;
        _readOnlyChanges = null;
    }

    #region Properties

    // Use the list that provides fastest enumeration.
    protected IReadOnlyList<T> ItemsReader
    {
        get
        {
            // Reading prefers the live list and falls back to the snapshot, so reads never force
            // the snapshot to be copied.
            IReadOnlyList<T> items = _items;
            return items ?? _readOnlyItems ?? ReadOnlyArray<T>.Empty;
        }
    }

    /// <summary>
    /// Any write access copies the snapshot back into a new list.
    /// </summary>
    protected List<T> Items => _items ?? (_items = _readOnlyItems != null
        ? new List<T>(_readOnlyItems)
        : new List<T>());


    /// <summary>
    /// Changes keep building up across edits until ToReadOnly hands them out together.
    /// </summary>
    public List<ItemChange<T>> Changes => _changes ?? (_changes = new List<ItemChange<T>>());

    public virtual bool IsSorted => false;


    /// <summary>
    /// Counting through the reader avoids creating a list just to count.
    /// </summary>
    public int Count => ItemsReader.Count;

    public bool IsSynchronized => false;
    public object SyncRoot => this;
    public bool IsReadOnly => false;

    /// <summary>
    ///     Gets the owning list the the items belong to.
    /// </summary>
    public IIndexedList Owner { get; }

    public T this[int index]
    {
        get => ItemsReader[index];
        set
        {
            // Setting is silently skipped when the values match or the item cannot be set; no
            // change is recorded.
            if (!index.IsBetween(0, Count - 1)) throw new IndexOutOfRangeException();
            var item = Items[index];
            if (ItemsMatch(item, value)) return;

            if (!CanSetItem(value, index)) return;

            // Fire as two events, remove and add.
            Changes.Add(ItemChange.Remove(item, index));
            Changes.Add(ItemChange.Add(value, index));
            Items[index] = value;
            InvalidateReadOnly();
        }
    }

    #endregion

    #region Data Members

    private List<T> _items;
    private List<ItemChange<T>> _changes;

    private IReadOnlyArray<T> _readOnlyItems;
    private CollectionChanges<T> _readOnlyChanges;

    #endregion
}
