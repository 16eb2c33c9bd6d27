using OblaRo.Collections;
using OblaRo.Comparers;

namespace OblaRo.Extensions;

/// <summary>
/// Lists without duplicates, sequences in batches, and groupings as dictionaries.
/// </summary>
public static class SequenceExtensions
{
    /// <summary>
    /// Removes the later copies of each item, in place; the first copies keep their order.
    /// </summary>
    public static void Dedupe<T>(this List<T> list, IEqualityComparer<T>? comparer = null)
    {
        var seen = new HashSet<T>(comparer ?? EqualityComparer<T>.Default);
        list.RemoveAll(item => !seen.Add(item));
    }

    /// <summary>
    /// Removes the later copies of each item, in place, where items that are equivalent count as
    /// copies.
    /// </summary>
    public static void DedupeByEquivalence<T>(this List<T> list) => list.Dedupe(EquivalenceComparer<T>.Default);

    /// <summary>
    /// The items in runs of at most <paramref name="size"/>, in order.
    /// </summary>
    public static IEnumerable<IReadOnlyArray<T>> Batch<T>(this IEnumerable<T> items, int size)
    {
        var batch = new List<T>(size);
        foreach (var item in items)
        {
            batch.Add(item);
            if (batch.Count == size)
            {
                yield return batch.AsReadOnlyArray();
                batch = new List<T>(size);
            }
        }

        if (batch.Count > 0)
            yield return batch.AsReadOnlyArray();
    }

    /// <summary>
    /// Each group's items under the group's key.
    /// </summary>
    public static Dictionary<TKey, IReadOnlyArray<T>> ToDictionary<TKey, T>(this IEnumerable<IGrouping<TKey, T>> groups)
        where TKey : notnull
        => groups.ToDictionary(g => g.Key, g => g.ToReadOnly());

    public static IReadOnlyDictionary<TKey, IReadOnlyArray<T>> ToReadOnlyDictionary<TKey, T>(this IEnumerable<IGrouping<TKey, T>> groups)
        where TKey : notnull
        => groups.ToDictionary();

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
