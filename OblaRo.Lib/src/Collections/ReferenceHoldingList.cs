/*
 * Keeps lists of reference-counted items, adding one reference when an item enters a list and
 * releasing one when it leaves. The async variant checks or changes membership inside a lock, then
 * awaits the reference call outside it, and locks again to finish any update. The observable
 * variant reacts to its base list's change notifications, referencing added items and releasing
 * removed ones before passing the notification on. Disposing it clears the list, which releases
 * every reference still held.
 */
using OblaRo.Extensions;

namespace OblaRo.Collections;
public class AsyncReferenceHoldingList<T> where T : IReferenceCounterAsync
{
    private readonly List<T> _items = [];
    /// <summary>
    /// Returns false and adds no reference when the item is already present. The lock is not held
    /// while AddReference is awaited.
    /// </summary>
    public async Task<bool> Add(T item)
    {
        using (_items.Lock())
        {
            if (_items.Contains(item))
            {
                return false;
            }
        }
        await item.AddReference();
        using (_items.Lock())
        {
            _items.Add(item);
        }
        return true;
    }

    public async Task AddRange(IReadOnlyArray<T> items)
    {
        using (_items.Lock())
        {
            // Except drops items already held and also collapses duplicates within the argument,
            // so each distinct new item gets exactly one reference.
            items = items.Except(_items).ToReadOnly();
        }
        await Task.WhenAll(items.Select(i => i.AddReference()));
        using (_items.Lock())
        {
            _items.AddRange(items);
        }
    }

    public async Task Remove(T item)
    {
        using (_items.Lock())
        {
            // Only the first equal entry is removed and released, and an absent item is ignored.
            var index = _items.IndexOf(item);
            if (index < 0)
            {
                return;
            }
            _items.RemoveAt(index);
        }
        await item.RemoveReference();
    }

    public async Task RemoveRange(IReadOnlyArray<T> items)
    {
        var removed = new List<T>();
        // Items are taken out under one lock, and their references are released one at a time
        // after it is released.
        using (_items.Lock())
        {
            foreach (var item in items)
            {
                var index = _items.IndexOf(item);
                if (index < 0)
                {
                    continue;
                }
                removed.Add(item);
                _items.RemoveAt(index);
            }
        }

        foreach (var item in removed)
        {
            await item.RemoveReference();
        }
    }

    public async Task Clear()
    {
        T[] items;
        using (_items.Lock())
        {
            // The items are copied before clearing, so references are released after the list is
            // already empty and unlocked.
            items = [.. _items];
            _items.Clear();
        }

        foreach (var item in items)
        {
            await item.RemoveReference();
        }
    }
}

public class ReferenceHoldingList : ReferenceHoldingList<IReferenceCounter>
{
    public ReferenceHoldingList()
    {
    }

    public ReferenceHoldingList(IEqualityComparer<IReferenceCounter> itemEqualityComparer)
        : base(itemEqualityComparer)
    {
    }
}

/// <summary>
/// Special <see cref="ObservableList{TItem}"/> which holds additional references to list items for the duration.
/// This list automatically releases the holding references upon disposing or clearing this list.
/// </summary>
public class ReferenceHoldingList<TReferenceCounter> : 
    ObservableList<TReferenceCounter>, 
    IDisposable 
    where TReferenceCounter : IReferenceCounter
{
    public ReferenceHoldingList()
    {
    }

    public ReferenceHoldingList(IEqualityComparer<TReferenceCounter> itemEqualityComparer) 
        : base(itemEqualityComparer)
    {
    }

    public void Dispose()
    {
        Clear();
    }

    /// <summary>
    /// References are adjusted before the base call, so base notification runs after the counts
    /// have changed.
    /// </summary>
    protected override void OnCollectionChanged(ICollectionChanges<TReferenceCounter> changes)
    {
        var added = changes.Added;
        var removed = changes.Removed;

        //Add reference to newly added items!
        if (added.Count > 0)
        {
            foreach (var item in added)
            {
                item.AddReference();
            }
        }

        //Remove references from removed items
        if (removed.Count > 0)
        {
            ReleaseReferences(removed);
        }

        //Restore base notification
        base.OnCollectionChanged(changes);
    }

    private void ReleaseReferences(IReadOnlyArray<TReferenceCounter> items)
    {
        //Remove references from removed items!
        foreach (var item in items)
        {
            item.RemoveReference();
        }
    }
}
