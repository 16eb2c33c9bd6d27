using OblaRo.Collections;
using OblaRo.Comparers;

namespace OblaRo.Extensions;

/// <summary>
/// Groupings as dictionaries, and sequences of nullable values.
/// </summary>
public static class SequenceExtensions
{
    /// <summary>
    /// Each group's items under the group's key.
    /// </summary>
    public static Dictionary<TKey, IReadOnlyArray<T>> ToDictionary<TKey, T>(this IEnumerable<IGrouping<TKey, T>> groups)
        where TKey : notnull
        => groups.ToDictionary(g => g.Key, g => g.ToReadOnly());

    /// <summary>
    /// The values that are there.
    /// </summary>
    public static IEnumerable<T> WhereHasValue<T>(this IEnumerable<T?> items) where T : struct
        => items.Where(i => i.HasValue).Select(i => i!.Value);

    public static void Deconstruct<TKey, TValue>(this KeyValuePair<TKey, TValue> pair, out TKey key, out TValue value)
    {
        key = pair.Key;
        value = pair.Value;
    }
}
