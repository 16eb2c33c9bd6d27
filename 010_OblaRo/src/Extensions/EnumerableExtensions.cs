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
}
