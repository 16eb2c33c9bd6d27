/*
 * Keeps a size-limited cache of items in an IndexedList, looked up by string keys through a
 * KeyedIndex that the subclass's factory builds, with list order doubling as recency order.
 * GetOrAdd looks an item up through the index and moves a hit toward the end. On a miss it builds
 * the item with the factory, trims the front of the list through EnsureCount and adds it. Raising
 * or lowering MaxCount trims the same way. Removals and successful adds report through
 * OnItemsAdded or OnItemsRemoved, which by default only call the empty OnChanged.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace OblaRo.Collections;

public abstract class CacheBase<TItem> : ObservableObject
{
    #region Fields

    /// <summary>
    /// Starts unbounded, so EnsureCount trims nothing until MaxCount is set lower.
    /// </summary>
    private int _maxCount = int.MaxValue;

    #endregion
    #region Constructors

    protected CacheBase(Func<IndexedList<TItem>, KeyedIndex<TItem, string>> indexFactory)
    {
        CacheItems = new IndexedList<TItem>(indexFactory);
    }

    #endregion


    public void Clear()
    {
        IReadOnlyArray<TItem> removed;
        using (TimedLocker.Lock(SyncLock))
        {
            // Read under the lock, but handed to OnItemsRemoved only after the lock is released.
            removed = CacheItems.ReadOnly;
            CacheItems.Clear();
        }

        OnItemsRemoved(removed);
    }

    public virtual IReadOnlyArray<TItem> Find(string key)
    {
        return Index.FindByKeys(key.AsReadOnlyArrayOf());
    }

    public TItem GetOrAdd(string key, Func<string, TItem> factory)
    {
        // The 1000 ms timeout applies to this lock only, and the factory call below also runs
        // while the lock is held.
        using var _ = TimedLocker.Lock(SyncLock, timeoutMilliseconds: 1000);

        var found = Find(key);
        if (found.Count > 0)
        {
            // move found item to end of cache order
            var foundIndex = CacheItems.IndexOf(found[0]);
            // Hits drift toward the end, so the front holds the entries unused for longest, and
            // EnsureCount drops those first. The offset is Count minus the index, e.g. 3 for an
            // item at index 1 of four.
            CacheItems.ShiftItems(foundIndex.AsReadOnlyArrayOf(), CacheItems.Count - foundIndex);
            return found[0];
        }

        var created = factory(key);
        // Reserving one slot trims before the add: with MaxCount 3 and 3 items, maxCount becomes 2
        // and overflowCount 1, so the item at index 0 is removed.
        EnsureCount(reserved: 1);

        if (CacheItems.TryAdd(created))
        {
            OnItemsAdded(created.AsReadOnlyArrayOf());
        }
        
        return created;
    }

    public bool Remove(TItem item)
    {
        using (TimedLocker.Lock(SyncLock))
        {
            if (!CacheItems.Remove(item))
                return false;
        }

        OnItemsRemoved(item.AsReadOnlyArrayOf());
        return true;
    }

    public int RemoveAll(Func<TItem, bool> predicate)
    {
        IReadOnlyArray<TItem>? removed = null;
        int removeCount = 0;

        using (TimedLocker.Lock(SyncLock))
        {
            // The matches are materialized before RemoveRange, so the list is not being enumerated
            // while it changes; the predicate itself runs under the lock.
            removed = CacheItems.Where(predicate).ToReadOnly();
            removeCount = CacheItems.RemoveRange(removed);
        }

        if (removeCount > 0)
            OnItemsRemoved(removed);

        return removeCount;
    }

    public int IndexOf(object item)
    {
        // Null and items of other types both fail the pattern and give -1.
        if (item is not TItem typeItem)
            return -1;

        return ReadOnly.IndexOf(typeItem);
    }

    public void CopyTo(Array array, int index)
    {
        CacheItems.ReadOnly.CopyTo(array, index);
    }

    public void CopyTo(TItem[] array, int index, int count)
    {
        using var _ = TimedLocker.Lock(SyncLock);
        CacheItems.CopyTo(array, index, count);
    }
    public IEnumerator<TItem> GetEnumerator()
    {
        return CacheItems.ReadOnly.GetEnumerator();
    }

    public IReadOnlyArray<TResult> ToReadOnly<TResult>() where TResult : class
    {
        return CacheItems.ReadOnly.ToReadOnly<TResult>();
    }

    protected virtual void OnItemsAdded(IReadOnlyArray<TItem> added)
    {
        OnChanged();
    }

    protected virtual void OnItemsRemoved(IReadOnlyArray<TItem> removed)
    {
        OnChanged();
    }

    protected virtual void OnChanged()
    { }

    private void EnsureCount(int reserved = 0)
    {
        using var _ = TimedLocker.Lock(SyncLock);

        var count = CacheItems.Count;
        var maxCount = MaxCount - reserved;
        var overflowCount = count - maxCount;

        if (overflowCount > 0)
        {
            var removed = CacheItems.ReadOnly.Take(overflowCount).ToReadOnly();
            CacheItems.RemoveRange(0, overflowCount);

            OnItemsRemoved(removed);
        }
    }

    private IndexedList<TItem> CacheItems { get; }
    protected override object SyncLock => CacheItems.SyncRoot;
    
    public int MaxCount
    {
        get => _maxCount;
        set
        {
            // An unchanged value returns early, skipping both trimming and the change
            // notification.
            if (!Notifier.SetProperty(ref _maxCount, value, out _))
                return;

            EnsureCount();
            OnPropertyChanged();
        }
    }

    public KeyedIndex<TItem, string> Index => (KeyedIndex<TItem, string>)CacheItems.Index;
    public IReadOnlyArray<TItem> ReadOnly => CacheItems.ReadOnly;
    public int Count => CacheItems.Count;
    public bool IsEmpty => Count == 0;
    public TItem this[int index] => CacheItems[index];
}
