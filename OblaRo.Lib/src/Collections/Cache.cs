using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace OblaRo.Collections;

/// <summary>
/// Keyed cache that drops the entries with the oldest access time once the count passes MaxCount,
/// so recently read or added items survive eviction.
/// </summary>
[Serializable]
public class Cache<TItem>
{
	#region Variables

	/// <summary>
	/// Dictates the maximum number of entries allowed in this cache
	/// </summary>
	private int _maxCount = 2147483647;

	private readonly TryGetCacheKeyDelegate<TItem> _tryGetCacheKey;

	#endregion

	#region Properties

	/// <summary>
	/// Keyed by the result of <see cref="TryGetCacheKey"/>
	/// </summary>
	private ConcurrentDictionary<CacheKey, CacheEntry<TItem>> Entries { get; } = new();

	/// <summary>
	/// Gets the SyncRoot
	/// </summary>
	protected object SyncLock { get; } = new();

	#endregion

	#region Construction

	public Cache(TryGetCacheKeyDelegate<TItem> tryGetCacheKey)
	{
		_tryGetCacheKey = tryGetCacheKey;
	}

	#endregion

	#region Methods

	public void Clear()
	{
		IReadOnlyList<TItem> removed;

		// Items are collected before clearing so the removal notification still has them, and it
		// is raised after the lock is released.
		using (TimedLocker.Lock(SyncLock))
		{
			List<TItem> items = [];

			items.AddRange(Entries.Values.Select(i => i.Item));
			removed = new ReadOnlyArray<TItem>(items);

			Entries.Clear();
		}

		OnItemsRemoved(removed);
	}

	public bool Contains(TItem item)
	{
		if (!TryGetCacheKey(item, out CacheKey key))
		{
			return false;
		}
		else
		{
			using (TimedLocker.Lock(SyncLock))
			{
				return Entries.ContainsKey(key);
			}
		}
	}

	/// <summary>
	/// Reads without taking the lock; a hit refreshes the entry's time so it moves to the back of
	/// the eviction order.
	/// </summary>
	public virtual bool TryGet(CacheKey key, out TItem item)
	{
		if (!Entries.TryGetValue(key, out var entry))
		{
			item = default!;
			return false;
		}

		entry.Touch();
		item = entry.Item;
		return true;
	}

	/// <summary>
	/// The factory runs inside the lock, so concurrent callers for the same key never build the
	/// item twice; the item must yield the same key the caller passed, or the call throws and
	/// nothing is stored.
	/// </summary>
	public TItem GetOrAdd(
		CacheKey key,
		Func<CacheKey, TItem> factory)
	{
		using (TimedLocker.Lock(SyncLock, 1000))
		{
			if (TryGet(key, out var item))
			{
				return item;
			}

			item = factory(key);

			if (!TryGetCacheKey(item, out CacheKey generatedKey) || generatedKey.Value != key.Value)
			{
				throw new InvalidOperationException("Provided key must match generated key.");
			}

			if (!Entries.TryAdd(key, new(item)))
			{
				throw new Exception("Failed to add item to cache.");
			}

			OnItemsAdded([item]);
			EnsureMaxCount();
			return item;
		}
	}

	public bool Remove(
		TItem item)
	{
		if (!TryGetCacheKey(item, out CacheKey key))
		{
			return false;
		}

		using (TimedLocker.Lock(SyncLock))
		{
			if (!Entries.TryRemove(key, out _))
			{
				return false;
			}
		}

		OnItemsRemoved([item]);
		return true;
	}

	public int RemoveAll(Func<TItem, bool> predicate)
	{
		List<KeyValuePair<CacheKey, CacheEntry<TItem>>>? entries = null;
		int count = 0;

		using (TimedLocker.Lock(SyncLock))
		{
			// The matches are copied to a list first so removal does not run while the dictionary
			// is being enumerated.
			entries = Entries.Where(i => predicate(i.Value.Item)).ToList();
			count = entries.Count;

			foreach (var entry in entries)
			{
				Entries.TryRemove(entry.Key, out _);
			}
		}

		if (count > 0)
		{
			OnItemsRemoved(
				entries.Select(m => m.Value.Item).ToList());
		}

		return count;
	}

	public bool TryGetCacheKey(
		TItem item,
		out CacheKey key)
	{
		return _tryGetCacheKey(item, out key);
	}

	protected virtual void OnItemsAdded(
		IReadOnlyList<TItem> added)
	{
		OnChanged();
	}

	protected virtual void OnItemsRemoved(
		IReadOnlyList<TItem> removed)
	{
		OnChanged();
	}

	protected virtual void OnChanged()
	{
	}

	private void EnsureMaxCount()
	{
		using (TimedLocker.Lock(SyncLock))
		{
			// Number of entries over the limit; for example 105 entries with MaxCount 100 evicts
			// the 5 with the earliest times.
			int entryCount = Entries.Count - MaxCount;

			if (entryCount > 0)
			{
				var keyEntries = Entries
					.OrderBy(v => v.Value.DateTime)
					.Take(entryCount)
					.ToList();

				foreach (var entry in keyEntries)
				{
					Entries.TryRemove(entry.Key, out _);
				}

				OnItemsRemoved(new ReadOnlyArray<TItem>(
					keyEntries.Select(r => r.Value.Item).ToList()));
			}
		}
	}

	#endregion

	#region Volatile Properties

	/// <summary>
	/// Gets or sets the maximum number of entries allowed in this cache
	/// </summary>
	/// <remarks>
	/// This would be used in the event that the Cache
	/// required a limit to memory consumption under heavy loading of the cache.
	/// <para />
	/// Default value is Integer.MaxValue
	/// <para />
	/// </remarks>
	public int MaxCount
	{
		get => _maxCount;
		set
		{
			// Setting the same value skips the trim; a lower value evicts at once.
			if (value == _maxCount)
			{
				return;
			}

			_maxCount = value;
			EnsureMaxCount();
		}
	}

	/// <summary>
	/// Gets the number of items in the cache.
	/// </summary>
	public int Count => Entries.Count;

	/// <summary>
	/// Gets a value indicating whether the cache is empty.
	/// </summary>
	public bool IsEmpty => (Count == 0);

	#endregion
}
