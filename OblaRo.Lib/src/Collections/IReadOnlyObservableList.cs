namespace OblaRo.Collections;

/// <summary>
/// An observable list as its readers see it: its items, snapshots of them, and the events raised
/// as it changes.
/// </summary>
public interface IReadOnlyObservableList<out T> : IReadOnlyList<T>, IHasReadOnly<T>, INotify
{
    /// <summary>
    /// Raised while the list changes, with the changes already made to its snapshot.
    /// </summary>
    event EventHandler<CollectionChangeEventArgs>? ItemsChanging;

    /// <summary>
    /// Raised once the list has changed.
    /// </summary>
    event EventHandler<CollectionChangeEventArgs>? ItemsChanged;

    bool IsSorted { get; }

    bool IsEmpty { get; }
}

public static class ReadOnlyObservableListExtensions
{
    public static int IndexOf<T>(this IReadOnlyObservableList<T> list, T item)
    {
        return list.ReadOnly.IndexOf(item);
    }

    public static bool Contains<T>(this IReadOnlyObservableList<T> list, T item)
    {
        return list.ReadOnly.IndexOf(item) >= 0;
    }
}
