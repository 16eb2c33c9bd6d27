using OblaRo.Collections;

namespace OblaRo.Extensions;

/// <summary>
/// Projections into arrays and read-only arrays, and tests and actions over sequences.
/// </summary>
public static class EnumerableExtensions
{
    public static TResult[] SelectToArray<T, TResult>(this IEnumerable<T> items, Func<T, TResult> selector)
    {
        return items.Select(selector).ToArray();
    }

    public static TResult[] SelectDistinctToArray<T, TResult>(this IEnumerable<T> items, Func<T, TResult> selector)
    {
        return items.Select(selector).Distinct().ToArray();
    }

    public static List<TResult> SelectToListWhereNotNull<T, TResult>(this IEnumerable<T> items, Func<T, TResult?> selector)
        where TResult : class
    {
        return items.Select(selector).WhereNotNull().ToList();
    }

    public static IEnumerable<T> WhereNotNull<T>(this IEnumerable<T?> items)
        where T : class
    {
        foreach (var item in items)
        {
            if (item is not null)
            {
                yield return item;
            }
        }
    }

    /// <summary>
    /// True when an item compares equal (0) to the given one.
    /// </summary>
    public static bool Contains<T>(this IEnumerable<T> items, T item, IComparer<T> comparer)
    {
        return items.Any(i => comparer.Compare(i, item) == 0);
    }

    public static void Foreach<T>(this IEnumerable<T> items, Action<T> action)
    {
        foreach (var item in items)
        {
            action(item);
        }
    }

    /// <summary>
    /// Disposes every item, in order; null items are skipped.
    /// </summary>
    public static void DisposeEach<T>(this IEnumerable<T?> items)
        where T : IDisposable
    {
        foreach (var item in items)
        {
            item?.Dispose();
        }
    }

    /// <summary>
    /// True when the numbers follow each other, each one more than the one before.
    /// </summary>
    public static bool IsSequential(this IReadOnlyList<int> items)
    {
        for (var i = 1; i < items.Count; i++)
        {
            if (items[i] != items[i - 1] + 1)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// The items in runs of <paramref name="size"/>, in order; the last run holds the rest. For
    /// example, 5 items in batches of 2 give [a, b], [c, d], [e].
    /// </summary>
    public static IEnumerable<OblaRo.Collections.IReadOnlyArray<T>> Batch<T>(this IEnumerable<T> items, int size)
    {
        if (size < 1)
            throw new ArgumentOutOfRangeException(nameof(size));

        var batch = new List<T>(size);
        foreach (var item in items)
        {
            batch.Add(item);
            if (batch.Count == size)
            {
                yield return OblaRo.Collections.ReadOnlyArray.AsReadOnlyArray(batch.ToArray());
                batch = new List<T>(size);
            }
        }

        if (batch.Count > 0)
            yield return OblaRo.Collections.ReadOnlyArray.AsReadOnlyArray(batch.ToArray());
    }

    /// <summary>
    /// True when the sequence holds no items.
    /// </summary>
    public static bool None<T>(this IEnumerable<T> items) => !items.Any();

    /// <summary>
    /// True when every item is a <typeparamref name="T"/>; an empty sequence counts, as with All.
    /// </summary>
    public static bool AreAllOfType<T>(this System.Collections.IEnumerable items) => items.Cast<object?>().All(i => i is T);

    /// <summary>
    /// True when at least one item is a <typeparamref name="T"/>.
    /// </summary>
    public static bool ContainsAnyOfType<T>(this System.Collections.IEnumerable items) => items.OfType<T>().Any();

    /// <summary>
    /// True when at least one item is of any of the three types.
    /// </summary>
    public static bool ContainsAnyOfType<T1, T2, T3>(this System.Collections.IEnumerable items) =>
        items.Cast<object?>().Any(i => i is T1 || i is T2 || i is T3);

    /// <summary>
    /// Removes each of the items from the collection: the first item equivalent to it (see
    /// <see cref="IEquivalence"/>), or with <paramref name="byEquivalence"/> false, the first equal
    /// to it.
    /// </summary>
    public static void RemoveEach<T>(this ICollection<T> collection, IEnumerable<T> items, bool byEquivalence = true)
    {
        var comparer = OblaRo.Comparers.EquivalenceComparer<T>.Default;
        foreach (var item in items.ToArray())
        {
            if (!byEquivalence)
            {
                collection.Remove(item);
                continue;
            }

            foreach (var candidate in collection)
            {
                if (comparer.Equals(candidate, item))
                {
                    // Stops enumerating at once, as the collection has just changed.
                    collection.Remove(candidate);
                    break;
                }
            }
        }
    }

    /// <summary>
    /// The item as a sequence of one.
    /// </summary>
    public static IEnumerable<T> Yield<T>(this T item)
    {
        yield return item;
    }

    /// <summary>
    /// Removes the items that repeat an earlier one, keeping the first of each.
    /// </summary>
    public static void Dedupe<T>(this List<T> items, IEqualityComparer<T>? comparer = null)
    {
        var seen = new HashSet<T>(comparer ?? EqualityComparer<T>.Default);
        var kept = items.Where(seen.Add).ToList();
        if (kept.Count == items.Count)
            return;

        items.Clear();
        items.AddRange(kept);
    }

    /// <summary>
    /// As <see cref="Dedupe{T}"/>, with items that are equivalent (see <see cref="IEquivalence"/>)
    /// counting as repeats.
    /// </summary>
    public static void DedupeByEquivalence<T>(this List<T> items)
    {
        var kept = items.DistinctByEquivalence().ToList();
        if (kept.Count == items.Count)
            return;

        items.Clear();
        items.AddRange(kept);
    }

    /// <summary>
    /// Creates the object the source describes; false for no source.
    /// </summary>
    public static bool TryCreate<T>(this ICanCreate<T>? source, out T created)
    {
        if (source is null)
        {
            created = default!;
            return false;
        }

        created = source.Create();
        return created is not null;
    }

    /// <summary>
    /// Creates the object each source describes, leaving out missing sources. False for no list,
    /// and, unless <paramref name="falseIfNoneCreated"/> is cleared, when nothing was created.
    /// </summary>
    public static bool TryCreateEach<T>(this IEnumerable<ICanCreate<T>?>? sources, out IReadOnlyArray<T> created, bool falseIfNoneCreated = true)
    {
        if (sources is null)
        {
            created = ReadOnlyArray<T>.Empty;
            return false;
        }

        var list = new List<T>();
        foreach (var source in sources)
        {
            if (source.TryCreate(out var item))
            {
                list.Add(item);
            }
        }

        created = list.AsReadOnlyArray();
        return created.Count > 0 || !falseIfNoneCreated;
    }

    /// <summary>
    /// The items in ascending order (the .NET 7 Order, which netstandard2.0 lacks).
    /// </summary>
    public static IOrderedEnumerable<T> Order<T>(this IEnumerable<T> items) => items.OrderBy(i => i);

    /// <summary>
    /// The items in descending order (the .NET 7 OrderDescending).
    /// </summary>
    public static IOrderedEnumerable<T> OrderDescending<T>(this IEnumerable<T> items) => items.OrderByDescending(i => i);

    /// <summary>
    /// True when both sequences hold equal items, in the same order unless
    /// <paramref name="ignoreOrder"/> is set.
    /// </summary>
    public static bool SequenceEqual<T>(this IEnumerable<T> first, IEnumerable<T> second, bool ignoreOrder) =>
        ignoreOrder ? first.Order().SequenceEqual(second.Order()) : first.SequenceEqual(second);
}
