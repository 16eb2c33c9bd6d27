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

/// <summary>
/// The changes of a collection of <typeparamref name="T"/>; covariant, so the changes of a list of
/// a derived type are also changes of its base type.
/// </summary>
public interface ICollectionChanges<out T> : ICollectionChanges
{
    new IReadOnlyArray<T> Added { get; }

    new IReadOnlyArray<T> Removed { get; }

    new IReadOnlyArray<T> IndexChanged { get; }
}
