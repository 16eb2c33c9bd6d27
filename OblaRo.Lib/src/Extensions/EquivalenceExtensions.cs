using OblaRo.Comparers;

namespace OblaRo.Extensions;

/// <summary>
/// Searches and comparisons of sequences by equivalence (see <see cref="IEquivalence"/>).
/// </summary>
public static class EquivalenceExtensions
{
    /// <summary>
    /// Compares by equivalence where the value has it (an <see cref="IEquivalence"/>, or a
    /// floating point number or time compared within the tolerance); false when it has none.
    /// </summary>
    public static bool TryCheckEquivalence<T>(this T value, object? other, out bool isEquivalent) =>
        value.TryCheckEquivalence(other, Tolerance.DefaultOffset, out isEquivalent);

    /// <summary>
    /// As above, within the given tolerance.
    /// </summary>
    public static bool TryCheckEquivalence<T>(this T value, object? other, Tolerance tolerance, out bool isEquivalent)
    {
        switch (value)
        {
            case IEquivalence equivalence:
                isEquivalent = equivalence.IsEquivalent(other, tolerance);
                return true;
            case float f when other is float of:
                isEquivalent = tolerance.AreWithinTolerance(f, of);
                return true;
            case double d when other is double od:
                isEquivalent = tolerance.AreWithinTolerance(d, od);
                return true;
            case TimeSpan t when other is TimeSpan ot:
                isEquivalent = t.IsEquivalent(ot, tolerance);
                return true;
            default:
                isEquivalent = false;
                return false;
        }
    }

    /// <summary>
    /// Compares two sequences item by item by equivalence; false when an item has no equivalence
    /// to compare by.
    /// </summary>
    public static bool TryCheckSequenceEquivalence<T>(this IReadOnlyList<T>? items, IReadOnlyList<T>? other, Tolerance tolerance,
        out bool isEquivalent)
    {
        isEquivalent = false;

        if (items is null || other is null)
        {
            return false;
        }

        if (items.Count != other.Count)
        {
            return true;
        }

        for (var i = 0; i < items.Count; i++)
        {
            if (!items[i].TryCheckEquivalence(other[i], tolerance, out var itemIsEquivalent))
            {
                return false;
            }

            if (!itemIsEquivalent)
            {
                return true;
            }
        }

        isEquivalent = true;
        return true;
    }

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
    /// True when both sequences hold equivalent items in the same order; items are compared
    /// within <paramref name="tolerance"/>, or the default tolerance when none is given.
    /// </summary>
    public static bool IsSequenceEquivalent<T>(this IEnumerable<T>? items, IEnumerable<T>? other, Tolerance? tolerance = null)
    {
        if (ReferenceEquals(items, other))
        {
            return true;
        }

        if (items is null || other is null)
        {
            return false;
        }

        return items.SequenceEqual(other, tolerance is { } t ? new EquivalenceComparer<T>(t) : EquivalenceComparer<T>.Default);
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

    /// <summary>
    /// As above with the default tolerance; see the overload below for <paramref name="ignoreOrder"/>.
    /// </summary>
    public static bool IsSequenceEquivalent<T>(this IEnumerable<T>? items, IEnumerable<T>? other, bool ignoreOrder) =>
        items.IsSequenceEquivalent(other, null, ignoreOrder);

    /// <summary>
    /// As above; when <paramref name="ignoreOrder"/> is set, each item needs its own equivalent
    /// item anywhere in the other sequence, and none may be left over.
    /// </summary>
    public static bool IsSequenceEquivalent<T>(this IEnumerable<T>? items, IEnumerable<T>? other, Tolerance? tolerance, bool ignoreOrder)
    {
        if (!ignoreOrder || ReferenceEquals(items, other) || items is null || other is null)
        {
            return items.IsSequenceEquivalent(other, tolerance);
        }

        var comparer = tolerance is { } t ? new EquivalenceComparer<T>(t) : EquivalenceComparer<T>.Default;
        var unmatched = other.ToList();
        foreach (var item in items)
        {
            var index = unmatched.FindIndex(o => comparer.Equals(item, o));
            if (index < 0)
            {
                return false;
            }

            unmatched.RemoveAt(index);
        }

        return unmatched.Count == 0;
    }
}
