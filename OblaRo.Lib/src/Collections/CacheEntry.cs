using System;

namespace OblaRo.Collections;

[Serializable]
public class CacheEntry<T>
{
	#region Construction

	/// <summary>
	/// Starts with the current local time as the last access.
	/// </summary>
	public CacheEntry(T item)
		: this(item, DateTime.Now)
	{
	}

	public CacheEntry(T item, DateTime dateTime)
	{
		Item = item;
		DateTime = dateTime;
	}

	#endregion

	#region Methods

	/// <summary>
	/// Refreshes the access time used for eviction ordering.
	/// </summary>
	public void Touch()
	{
		DateTime = DateTime.Now;
	}

	#endregion

	#region Volatile Properties

	/// <summary>
	/// Gets the cached item
	/// </summary>
	public T Item { get; }

	/// <summary>
	/// Gets the dateTime
	/// </summary>
	public DateTime DateTime { get; set; }

	#endregion
}
