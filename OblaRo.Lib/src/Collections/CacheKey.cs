using System;

namespace OblaRo.Collections;

/// <summary>
/// Represents a key generated for a cached item
/// </summary>
[Serializable]
public struct CacheKey
{
	/// <summary>
	/// The key compares by Value, so two keys with equal text address the same entry.
	/// </summary>
	public CacheKey(string value)
	{
		Value = value;
	}

	/// <summary>
	/// Gets the generated key for this item.
	/// </summary>
	public string Value { get; } = string.Empty;
}
