namespace OblaRo.Collections;

/// <summary>
/// An indexed list that raises events as it changes.
/// </summary>
public interface IObservableList<T> : IReadOnlyObservableList<T>, IIndexedList<T>
{
    new int Count { get; }

    new T this[int index] { get; set; }

    new IReadOnlyArray<T> ReadOnly { get; }

    new bool IsSorted { get; }

    new bool IsEmpty { get; }

    new event EventHandler<CollectionChangeEventArgs<T>>? ItemsChanging;

    new event EventHandler<CollectionChangeEventArgs<T>>? ItemsChanged;
}
