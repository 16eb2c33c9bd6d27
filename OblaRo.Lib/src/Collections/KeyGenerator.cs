namespace OblaRo.Collections;

/// <summary>
/// Gets the key an item is indexed by; false when the item has no key.
/// </summary>
public delegate bool KeyGenerator<in T, TKey>(T item, out TKey key);

/// <summary>
/// Gets the key an item is cached by; false when the item cannot be cached.
/// </summary>
public delegate bool TryGetCacheKeyDelegate<in TItem>(TItem item, out CacheKey key);
