using System.Collections;

namespace OblaRo.Collections;

/// <summary>
/// An immutable array of items. The storage is either a private copy of the source, or (when the
/// caller hands over a collection nothing else changes any more) the source itself.
/// </summary>
public class ReadOnlyArray<T> : IReadOnlyArray<T>
{
    private readonly IReadOnlyList<T> _items;

    public static IReadOnlyArray<T> Empty { get; } = new ReadOnlyArray<T>(Array.Empty<T>(), true);

    /// <summary>
    /// An array of <paramref name="count"/> default items.
    /// </summary>
    public ReadOnlyArray(int count)
    {
        _items = count == 0 ? Array.Empty<T>() : new T[count];
    }

    public ReadOnlyArray(IReadOnlyArray<T> source)
    {
        // Another read-only array never changes, so its storage is shared.
        _items = source is ReadOnlyArray<T> other ? other._items : source.ToArray();
    }

    public ReadOnlyArray(T[] source, bool isReadOnlyCollection = false)
    {
        _items = isReadOnlyCollection ? source : (T[])source.Clone();
    }

    public ReadOnlyArray(List<T> source, bool isReadOnlyCollection = false)
    {
        _items = isReadOnlyCollection ? source : source.ToArray();
    }

    public ReadOnlyArray(ICollection<T> source)
    {
        var items = new T[source.Count];
        source.CopyTo(items, 0);
        _items = items;
    }

    public ReadOnlyArray(IEnumerable<T> source)
    {
        _items = source.ToArray();
    }

    public int Count => _items.Count;

    public bool IsEmpty => Count == 0;

    public T this[int index] => _items[index];

    object? IReadOnlyArray.this[int index] => _items[index];

    bool ICollection.IsSynchronized => true;

    object ICollection.SyncRoot => this;

    public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();

    public void CopyTo(Array array, int index)
    {
        for (var i = 0; i < _items.Count; i++)
        {
            array.SetValue(_items[i], index + i);
        }
    }

    public override string ToString() => $"{GetType().Name} Count={Count}";
}

/// <summary>
/// Creates read-only arrays. The "As" methods take over the given storage, which the caller must
/// not change afterwards; the "To" methods copy.
/// </summary>
public static class ReadOnlyArray
{
    public static IReadOnlyArray Empty => ReadOnlyArray<object>.Empty;

    public static IReadOnlyArray<T> Create<T>(params T[] items)
    {
        return items.Length == 0 ? ReadOnlyArray<T>.Empty : new ReadOnlyArray<T>(items);
    }

    /// <summary>
    /// Joins the arrays, in argument order, into one.
    /// </summary>
    public static IReadOnlyArray<T> Create<T>(params IReadOnlyArray<T>[] arrays)
    {
        return Concat(arrays);
    }

    public static IReadOnlyArray<T> Concat<T>(params IReadOnlyArray<T>[] arrays)
    {
        var count = 0;
        foreach (var array in arrays)
        {
            count += array?.Count ?? 0;
        }

        if (count == 0)
        {
            return ReadOnlyArray<T>.Empty;
        }

        var items = new T[count];
        var i = 0;
        foreach (var array in arrays)
        {
            if (array == null)
            {
                continue;
            }

            foreach (var item in array)
            {
                items[i++] = item;
            }
        }

        return new ReadOnlyArray<T>(items, true);
    }

    /// <summary>
    /// The array followed by each of the others, in order, as one array.
    /// </summary>
    public static IReadOnlyArray<T> Concat<T>(this IReadOnlyArray<T> first, IReadOnlyArray<T>[] others)
    {
        var arrays = new IReadOnlyArray<T>[others.Length + 1];
        arrays[0] = first;
        others.CopyTo(arrays, 1);
        return Concat(arrays);
    }

    public static IReadOnlyArray<T> AsReadOnlyArray<T>(this T[] items)
    {
        return items.Length == 0 ? ReadOnlyArray<T>.Empty : new ReadOnlyArray<T>(items, true);
    }

    public static IReadOnlyArray<T> AsReadOnlyArray<T>(T first, T second, params T[] others)
    {
        var items = new T[others.Length + 2];
        items[0] = first;
        items[1] = second;
        others.CopyTo(items, 2);
        return new ReadOnlyArray<T>(items, true);
    }

    public static IReadOnlyArray<T> AsReadOnlyArray<T>(this List<T> items)
    {
        return items.Count == 0 ? ReadOnlyArray<T>.Empty : new ReadOnlyArray<T>(items, true);
    }

    /// <summary>
    /// An array holding the item; with <paramref name="whereNotNull"/>, an empty array when the
    /// item is null.
    /// </summary>
    public static IReadOnlyArray<T> AsReadOnlyArrayOf<T>(this T item, bool whereNotNull = false)
    {
        return whereNotNull && item is null ? ReadOnlyArray<T>.Empty : new ReadOnlyArray<T>(new[] { item }, true);
    }

    /// <summary>
    /// An array holding the item, or an empty array when the item is null.
    /// </summary>
    public static IReadOnlyArray<T> AsReadOnlyArrayOfWhereNotNull<T>(this T? item)
    {
        return AsReadOnlyArrayOf(item, true)!;
    }

    /// <summary>
    /// Copies the items; a source that is already a read-only array is returned as it is.
    /// </summary>
    public static IReadOnlyArray<T> ToReadOnly<T>(this IEnumerable<T> items)
    {
        switch (items)
        {
            case IReadOnlyArray<T> readOnly:
                return readOnly;
            case ICollection<T> { Count: 0 }:
                return ReadOnlyArray<T>.Empty;
            default:
                var array = items.ToArray();
                return array.Length == 0 ? ReadOnlyArray<T>.Empty : new ReadOnlyArray<T>(array, true);
        }
    }

    /// <summary>
    /// Each group's items as a read-only array under the group's key.
    /// </summary>
    public static IReadOnlyDictionary<TKey, IReadOnlyArray<T>> ToReadOnlyDictionary<TKey, T>(this IEnumerable<IGrouping<TKey, T>> groups)
    {
        return groups.ToDictionary(g => g.Key, g => g.ToReadOnly());
    }

    /// <summary>
    /// Copies the items that are of type <typeparamref name="T"/>; others are left out.
    /// </summary>
    public static IReadOnlyArray<T> ToReadOnly<T>(this System.Collections.IEnumerable items)
    {
        return items is IReadOnlyArray<T> readOnly ? readOnly : items.OfType<T>().ToReadOnly();
    }

    public static int IndexOf<T>(this IReadOnlyList<T> items, T item, IEqualityComparer<T>? comparer = null)
    {
        comparer ??= EqualityComparer<T>.Default;
        for (var i = 0; i < items.Count; i++)
        {
            if (comparer.Equals(items[i], item))
            {
                return i;
            }
        }

        return -1;
    }

    public static bool Contains<T>(this IReadOnlyList<T> items, T item, IEqualityComparer<T>? comparer)
    {
        return IndexOf(items, item, comparer) >= 0;
    }

    public static void CopyTo<T>(this IReadOnlyList<T> items, T[] array, int arrayIndex)
    {
        CopyTo(items, 0, array, arrayIndex, items.Count);
    }

    public static void CopyTo<T>(this IReadOnlyList<T> items, int sourceIndex, T[] array, int arrayIndex, int count)
    {
        for (var i = 0; i < count; i++)
        {
            array[arrayIndex + i] = items[sourceIndex + i];
        }
    }

    public static IReadOnlyArray<TResult> SelectToReadOnly<T, TResult>(this IEnumerable<T> items, Func<T, TResult> selector)
    {
        return items.Select(selector).ToReadOnly();
    }

    /// <summary>
    /// A clone of each item, in order; each clone is of the item's own type.
    /// </summary>
    public static IReadOnlyArray<T> SelectClonesToReadOnly<T>(this IEnumerable<T> items, bool deepCopy = false) where T : ICanClone
    {
        return items.Select(i => (T)i.Clone(deepCopy)).ToReadOnly();
    }

    /// <summary>
    /// As <see cref="SelectClonesToReadOnly{T}"/>, into a new array.
    /// </summary>
    public static T[] SelectClonesToArray<T>(this IEnumerable<T> items, bool deepCopy = false) where T : ICanClone
    {
        return items.Select(i => (T)i.Clone(deepCopy)).ToArray();
    }

    public static IReadOnlyArray<TResult> SelectToReadOnlyWhereNotNull<T, TResult>(this IEnumerable<T> items, Func<T, TResult?> selector)
        where TResult : class
    {
        return items.Select(selector).Where(i => i is not null).Select(i => i!).ToReadOnly();
    }

    /// <summary>
    /// Copies the items that are of type <typeparamref name="TResult"/>; others are left out.
    /// </summary>
    /// <summary>
    /// The items that match <paramref name="predicate"/>, in order.
    /// </summary>
    public static IReadOnlyArray<T> ToReadOnly<T>(this IEnumerable<T> items, Func<T, bool> predicate)
    {
        return items.Where(predicate).ToReadOnly();
    }

    public static IReadOnlyArray<TResult> ToReadOnlyWhereOfType<TResult>(this System.Collections.IEnumerable items)
    {
        return items.OfType<TResult>().ToReadOnly();
    }

    /// <summary>
    /// The items that are <typeparamref name="TResult"/>, in order, as a new array.
    /// </summary>
    public static TResult[] ToArrayWhereOfType<TResult>(this System.Collections.IEnumerable items)
    {
        return items.OfType<TResult>().ToArray();
    }

    /// <summary>
    /// Copies the first <paramref name="count"/> items into a new array, for a caller that already
    /// knows how many items the sequence holds.
    /// </summary>
    public static T[] ToArray<T>(this IEnumerable<T> items, int count)
    {
        var array = new T[count];
        var i = 0;
        foreach (var item in items)
        {
            if (i == count)
            {
                break;
            }

            array[i++] = item;
        }

        return i == count ? array : array.Take(i).ToArray();
    }
}
