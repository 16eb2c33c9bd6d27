using OblaRo.Comparers;

namespace OblaRo.Extensions;

/// <summary>
/// Searches and comparisons of sequences by equivalence (see <see cref="IEquivalence"/>).
/// </summary>
public static class EquivalenceExtensions
{
    public static int IndexOfEquivalent<T>(this IEnumerable<T> items, T item)
    {
        var comparer = EquivalenceComparer<T>.Default;
        var i = 0;
        foreach (var candidate in items)
        {
            if (comparer.Equals(candidate, item))
            {
                return i;
            }

            i++;
        }

        return -1;
    }

    public static bool ContainsEquivalent<T>(this IEnumerable<T> items, T item)
    {
        return items.IndexOfEquivalent(item) >= 0;
    }

    /// <summary>
    /// True when both sequences hold equivalent items in the same order.
    /// </summary>
    public static bool IsSequenceEquivalent<T>(this IEnumerable<T>? items, IEnumerable<T>? other)
    {
        if (ReferenceEquals(items, other))
        {
            return true;
        }

        if (items is null || other is null)
        {
            return false;
        }

        return items.SequenceEqual(other, EquivalenceComparer<T>.Default);
    }

    /// <summary>
    /// The items without those equivalent to an earlier one.
    /// </summary>
    public static IEnumerable<T> DistinctByEquivalence<T>(this IEnumerable<T> items)
    {
        var kept = new List<T>();
        foreach (var item in items)
        {
            if (!kept.ContainsEquivalent(item))
            {
                kept.Add(item);
                yield return item;
            }
        }
    }
}
