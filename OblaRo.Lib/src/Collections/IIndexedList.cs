/*
 * Declares the list contract in two layers. The untyped IIndexedList takes IReadOnlyArray of any
 * item type for its range operations. IIndexedList<T> adds typed versions and uses new to
 * redeclare members that two base interfaces both define, so calls through the generic interface
 * bind to one member instead of being ambiguous.
 */
using System.Collections;

namespace OblaRo.Collections;

/// <summary>
/// A list whose contents are replaced as a whole on each edit, so readers take consistent
/// snapshots from <see cref="IHasReadOnly.ReadOnly"/> without locking.
/// </summary>
public interface IIndexedList : IList, IHasReadOnly, INotify
{
    bool IsSorted { get; }

    bool IsEmpty { get; }

    bool AddRange(IReadOnlyArray items);

    bool InsertRange(int index, IReadOnlyArray items);

    bool SetItems(IReadOnlyArray items, CancellationToken token = default);

    IReadOnlyArray<object> ShiftItems(IReadOnlyArray<int> indices, int shiftBy);

    int RemoveRange(IReadOnlyArray items);
}

public interface IIndexedList<T> : IIndexedList, IList<T>, IReadOnlyList<T>, IHasReadOnly<T>
{
    /// <summary>
    /// Count and the indexer come from both IList and IReadOnlyList&lt;T&gt;; redeclaring them here
    /// gives callers a single member.
    /// </summary>
    new int Count { get; }

    new T this[int index] { get; set; }

    new bool IsReadOnly { get; }

    IEqualityComparer<T> ItemEqualityComparer { get; }

    Comparison<T> Sorter { get; set; }

    /// <summary>
    /// Hides the untyped ReadOnly of IHasReadOnly with the typed one, as IHasReadOnly&lt;T&gt;
    /// does.
    /// </summary>
    new IReadOnlyArray<T> ReadOnly { get; }

    new void Clear();

    new void RemoveAt(int index);

    bool TryAdd(T item);

    bool AddRange(IReadOnlyArray<T> items);

    bool AddRange(IReadOnlyArray<T> items, out int count);

    bool TryInsert(int index, T item);

    bool InsertRange(int index, IReadOnlyArray<T> items);

    bool SetItems(T item, CancellationToken token = default);

    bool SetItems(IReadOnlyArray<T> items, CancellationToken token = default);

    bool Sort(Comparison<T> sorter);

    /// <summary>
    /// The typed ShiftItems hides the untyped one, which returns its items as objects.
    /// </summary>
    new IReadOnlyArray<T> ShiftItems(IReadOnlyArray<int> indices, int shiftBy);

    bool ReplaceFirst(T item, T replaceWith);

    bool ReplaceRange(int index, int removeCount, IReadOnlyArray<T> insert);

    bool ReplaceRange(int index, IReadOnlyArray<T> items, bool removeItemsAfterRange = false);

    int RemoveAll(Func<T, bool> predicate);

    int RemoveAll(T item);

    /// <summary>
    /// The constraint lets the predicate take the narrower type TRemove; the predicate may be left
    /// null.
    /// </summary>
    int RemoveAllOfType<TRemove>(Func<TRemove, bool>? predicate = null) where TRemove : T;

    int RemoveRange(int startIndex);

    int RemoveRange(int startIndex, int count);

    int RemoveRange(IReadOnlyArray<T> items);

    bool RemoveLast(T item);

    int LastIndexOf(T item);

    IReadOnlyArray<int> IndicesOf(T item);

    IReadOnlyArray<TResult> ToReadOnly<TResult>() where TResult : class;
}
