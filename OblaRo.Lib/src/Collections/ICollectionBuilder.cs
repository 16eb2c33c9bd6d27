namespace OblaRo.Collections;

/// <summary>
/// A list being edited whose changes are recorded until it is frozen into a read-only snapshot.
/// </summary>
public interface ICollectionBuilder<T> : IList<T>, IReadOnlyList<T>, System.Collections.ICollection
{
    new int Count { get; }

    new T this[int index] { get; set; }

    List<ItemChange<T>> Changes { get; }

    bool IsSorted { get; }

    IIndexedList Owner { get; }

    bool InsertRange(int index, IReadOnlyArray<T> items);

    bool RemoveRange(int index, int removeCount);

    bool ReplaceRange(int index, int removeCount, IReadOnlyArray<T> insert);

    int OverwriteRange(int index, IReadOnlyArray<T> items);

    bool RemoveIndices(IReadOnlyArray<int> indices);

    bool Sort(Comparison<T> sort);

    bool ShiftItems(IReadOnlyArray<int> indices, int shiftBy);

    IReadOnlyArray<T> ToReadOnly(out CollectionChanges<T> changes);
}
