namespace OblaRo.Collections;

/// <summary>
/// The changes made to a collection in one edit: each item change in order, and the items added,
/// removed and moved.
/// </summary>
public interface ICollectionChanges : IEnumerable<ItemChange>
{
    int Count { get; }

    bool HasIndexChangesOnly { get; }

    IReadOnlyArray<ItemChange> Changes { get; }

    IReadOnlyArray Added { get; }

    IReadOnlyArray Removed { get; }

    IReadOnlyArray IndexChanged { get; }
}

public interface ICollectionChanges<T> : ICollectionChanges, IEnumerable<ItemChange<T>>
{
    new IReadOnlyArray<ItemChange<T>> Changes { get; }

    new IReadOnlyArray<T> Added { get; }

    new IReadOnlyArray<T> Removed { get; }

    new IReadOnlyArray<T> IndexChanged { get; }
}
