/*
 * Wraps the changes of one collection edit as event data. The typed subclass keeps the same
 * changes object and only narrows its type. So Added, Removed and IndexChanged are read through to
 * that object, never copied, and a handler of either event type sees the same changes.
 */
namespace OblaRo.Collections;

/// <summary>
/// The changes of one edit of a collection, as event data.
/// </summary>
public class CollectionChangeEventArgs : EventArgs
{
    public CollectionChangeEventArgs(ICollectionChanges changes)
    {
        Changes = changes;
    }

    /// <summary>
    /// When the changes are typed as ICollectionChanges&lt;T&gt;, overload resolution picks this
    /// more specific Create, and handlers get the typed args.
    /// </summary>
    public static CollectionChangeEventArgs<T> Create<T>(ICollectionChanges<T> changes)
    {
        return new CollectionChangeEventArgs<T>(changes);
    }

    public static CollectionChangeEventArgs Create(ICollectionChanges changes)
    {
        return new CollectionChangeEventArgs(changes);
    }

    public bool HasIndexChangesOnly => Changes.HasIndexChangesOnly;

    public ICollectionChanges Changes { get; }

    public IReadOnlyArray Added => Changes.Added;

    public IReadOnlyArray Removed => Changes.Removed;

    public IReadOnlyArray IndexChanged => Changes.IndexChanged;
}

public class CollectionChangeEventArgs<T> : CollectionChangeEventArgs
{
    public CollectionChangeEventArgs(ICollectionChanges<T> changes)
        : base(changes)
    {
    }

    /// <summary>
    /// The cast cannot fail: the only constructor of this class passes an
    /// ICollectionChanges&lt;T&gt; to the base.
    /// </summary>
    public new ICollectionChanges<T> Changes => (ICollectionChanges<T>)base.Changes;

    public new IReadOnlyArray<T> Added => Changes.Added;

    public new IReadOnlyArray<T> Removed => Changes.Removed;

    public new IReadOnlyArray<T> IndexChanged => Changes.IndexChanged;
}
