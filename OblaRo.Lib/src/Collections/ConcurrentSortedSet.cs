/*
 * Wraps a SortedSet so each operation runs under one lock object, which keeps a contains-check and
 * the add or remove that follows it a single step; each Try method reports whether the set
 * actually changed.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace OblaRo.Collections;

public class ConcurrentSortedSet<T>
{
	private readonly object _syncRoot;
	private readonly SortedSet<T> _set = new();

	public ConcurrentSortedSet()
	{
		_syncRoot = new ();
	}

	public bool TryAddRange(IEnumerable<T> items)
	{
		using (TimedLocker.Lock(_syncRoot, false))
		{
			bool added = false;

			// Returns true when at least one item was new; items already present, or repeated
			// within items, are skipped.
			foreach (var item in items)
			{
				if (!_set.Contains(item))
				{
					added = true;
					_set.Add(item);
				}
			}

			return added;
		}
	}

	public bool TryAdd(T item)
	{
		using (TimedLocker.Lock(_syncRoot, false))
		{
			if (_set.Contains(item))
			{
				return false;
			}

			_set.Add(item);
			return true;
		}
	}

	public bool TryRemove(T item)
	{
		using (TimedLocker.Lock(_syncRoot, false))
		{
			if (_set.Contains(item))
			{
				_set.Remove(item);
				return true;
			}
		}

		return false;
	}

	public bool Contains(T item)
	{
		using (TimedLocker.Lock(_syncRoot, false))
		{
			return _set.Contains(item);
		}
	}

	public void Clear()
	{
		using (TimedLocker.Lock(_syncRoot, false))
		{
			_set.Clear();
		}
	}
}
