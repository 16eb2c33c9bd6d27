namespace OblaRo;

/// <summary>
/// Defines a method to coalesce a type
/// </summary>
/// <typeparam name="T">The type requiring coalescing</typeparam>
public interface ICanCoalesceValue<T> where T : class
{
    /// <summary>
    /// Tests and attempts to coalescing an instance of <paramref name="value" />
    /// </summary>
    /// <param name="value">The item to coalesce</param>
    /// <param name="coalesced">Out: the coalesced item</param>
    /// <returns>True if a <paramref name="coalesced" /> instance is returned, otherwise false</returns>
    bool TryCoalesce(T value, out T? coalesced);
}

/// <summary>
/// Defines a method to coalesce a type
/// </summary>
/// <typeparam name="T">The type requiring coalescing</typeparam>
public interface ICanCoalesce<T> where T : class
{
    /// <summary>
    /// Merges other into this instance. The result reports whether the merge took place.
    /// </summary>
    bool Coalesce(T other);
}
