using System.Collections.Specialized;

namespace OblaRo.Collections;

/// <summary>
/// An indexed list that raises <see cref="ItemsChanging"/> while each edit is applied (inside its
/// lock) and <see cref="ItemsChanged"/> after it, with the changes the edit made; views bound to it
/// are told through <see cref="CollectionChanged"/>.
/// </summary>
[Serializable]
public class ObservableList<T> : IndexedList<T>, IObservableList<T>, INotifyCollectionChanged
{
    public ObservableList()
    {
    }

    public ObservableList(IEqualityComparer<T> itemEqualityComparer)
        : base(itemEqualityComparer)
    {
    }

    public ObservableList(Func<IndexedList<T>, ListIndex<T>> indexFactory)
        : base(indexFactory)
    {
    }

    public ObservableList(IEqualityComparer<T> itemEqualityComparer, Func<IndexedList<T>, ListIndex<T>> indexFactory)
        : base(itemEqualityComparer, indexFactory)
    {
    }

    public ObservableList(IEnumerable<T> items)
    {
        AddRange(items.ToReadOnly());
    }

    public event EventHandler<CollectionChangeEventArgs<T>>? ItemsChanging;

    public event EventHandler<CollectionChangeEventArgs<T>>? ItemsChanged;

    /// <summary>
    /// Raised after an edit that added items, with the items added.
    /// </summary>
    public event EventHandler<ItemsEventArgs<T>>? ItemsAdded;

    /// <summary>
    /// Raised after an edit that removed items, with the items removed.
    /// </summary>
    public event EventHandler<ItemsEventArgs<T>>? ItemsRemoved;

    public event NotifyCollectionChangedEventHandler? CollectionChanged;

    private event EventHandler<CollectionChangeEventArgs>? ItemsChangingUntyped;

    private event EventHandler<CollectionChangeEventArgs>? ItemsChangedUntyped;

    event EventHandler<CollectionChangeEventArgs>? IReadOnlyObservableList<T>.ItemsChanging
    {
        add => ItemsChangingUntyped += value;
        remove => ItemsChangingUntyped -= value;
    }

    event EventHandler<CollectionChangeEventArgs>? IReadOnlyObservableList<T>.ItemsChanged
    {
        add => ItemsChangedUntyped += value;
        remove => ItemsChangedUntyped -= value;
    }

    protected override void OnEndChanging(ICollectionChanges<T> items)
    {
        base.OnEndChanging(items);

        if (items.Count > 0)
        {
            var e = CollectionChangeEventArgs.Create(items);
            _ = Notifier.RaiseEvent(ItemsChanging, e);
            _ = Notifier.RaiseEvent<CollectionChangeEventArgs>(ItemsChangingUntyped, e);
        }
    }

    protected override void OnCollectionChanged(ICollectionChanges<T> changes)
    {
        base.OnCollectionChanged(changes);

        if (changes.Count > 0)
        {
            OnPropertyChanged(nameof(Count));
            var e = CollectionChangeEventArgs.Create(changes);
            _ = Notifier.RaiseEvent(ItemsChanged, e);
            _ = Notifier.RaiseEvent<CollectionChangeEventArgs>(ItemsChangedUntyped, e);

            if (changes.Added.Count > 0)
                _ = Notifier.RaiseEvent(ItemsAdded, new ItemsEventArgs<T>(changes.Added));
            if (changes.Removed.Count > 0)
                _ = Notifier.RaiseEvent(ItemsRemoved, new ItemsEventArgs<T>(changes.Removed));
            // Views are told as of property changes: on the main thread, unless the list notifies synchronously.
            if (CollectionChanged is { } handler)
                _ = Notifier.RaiseEvent<NotifyCollectionChangedEventArgs>((s, a) => handler(s, a), new(NotifyCollectionChangedAction.Reset), false);
        }
    }

    /// <summary>
    /// From now on the list raises its events on the thread that changes it, for lists filled
    /// from a background task.
    /// </summary>
    public void SynchronizeNotificationsPermanently()
    {
        Notifier.SynchronizeNotificationsPermanently();
    }
}
