/*
 * Wraps an ObservableCollection so that every change runs on one dispatcher's thread, and keeps a
 * read-only snapshot property up to date after each change. The awaitable ReplaceAll, Clear and
 * Update move work onto the dispatcher when the caller is on another thread. The synchronous IList
 * and ICollection members call UpdateInternal directly, so they throw when used off that thread.
 * Reads go straight to the inner list without any thread check. Change events from the inner list
 * are re-raised with the wrapper as sender.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using OblaRo.Threading;

namespace OblaRo.Collections;

/// <summary>
/// Provides a collection that can be synchronized across one or 
/// more views.
/// </summary>
[ServiceRegistration(ServiceInstanceScope.Pooled, typeof(IViewBoundCollection<>))]
public class WpfBoundCollection<T> : ObservableObject, IViewBoundCollection<T>
{
    /// <summary>
    /// Owns the thread on which all mutations must run; IsSynchronized is checked before every
    /// write.
    /// </summary>
    private readonly IDispatcher _dispatcher;
    private readonly System.Collections.ObjectModel.ObservableCollection<T> _inner = new();
    /// <summary>
    /// Starts as the shared empty array, so ReadOnly is never null before the first update.
    /// </summary>
    private IReadOnlyArray<T> _readOnly = Collections.ReadOnlyArray<T>.Empty;

    public WpfBoundCollection(IMainThreadDispatcher dispatcher) : this((IDispatcher)dispatcher)
    { }

    public WpfBoundCollection(IDispatcher dispatcher)
    {
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));

        // Re-raised with this as sender so listeners see the wrapper rather than the private inner
        // list.
        _inner.CollectionChanged += (s, e) => CollectionChanged?.Invoke(this, e);
        ((INotifyPropertyChanged)_inner).PropertyChanged += (s, e) => OnPropertyChanged(false, e);
    }

    public event NotifyCollectionChangedEventHandler? CollectionChanged;

    // Await replacing the contents of the collection.
    public Task ReplaceAll(IReadOnlyArray<T> newItems)
    {
        // The caller's array becomes the snapshot as is, so no second copy is built from the inner
        // list.
        return Update(list =>
        {
            // Clearing and then adding raises one Reset followed by one Add per item; three new
            // items give four CollectionChanged events.
            list.Clear();
            foreach (var item in newItems)
            {
                list.Add(item);
            }
        }, newItems);
    }

    // Await clearing the contents of the collection.
    public Task Clear()
    {
        return Update(list =>
        {
            list.Clear();
        }, Collections.ReadOnlyArray<T>.Empty);
    }

    /// <summary>
    /// Updates the collection.
    /// </summary>
    /// <param name="updateAction">Action that manipulates the collection.</param>
    public Task Update(Action<IList<T>>? updateAction)
    {
        // A null snapshot makes UpdateInternal rebuild ReadOnly from the inner list after the
        // action.
        return Update(updateAction, null);
    }

    // Invokes the update on Dispatcher's thread.
    private async Task Update(Action<IList<T>>? updateAction, IReadOnlyArray<T>? newReadOnlyCache = null)
    {
        // A null action finishes at once and leaves ReadOnly untouched.
        if (updateAction == null)
        {
            return;
        }

        // On the dispatcher thread the work runs inline, so the returned task is already complete.
        if (_dispatcher.IsSynchronized)
        {
            UpdateInternal(updateAction, newReadOnlyCache);
        }
        else
        {
            await _dispatcher.InvokeAsyncChecked(() =>
            {
                UpdateInternal(updateAction, newReadOnlyCache);
            });
        }
    }

    private void UpdateInternal(Action<IList<T>>? updateAction, IReadOnlyArray<T>? newReadOnlyCache = null)
    {
        if (updateAction == null)
        {
            return;
        }

        // This guard enforces the thread rule for the synchronous members, which do no marshalling
        // of their own.
        if (!_dispatcher.IsSynchronized)
        {
            throw new Exception($"{nameof(UpdateInternal)} must be called on the dispatcher thread.");
        }

        updateAction(_inner);
        // The snapshot is refreshed only after the action has finished, so ReadOnly never shows a
        // half-applied batch.
        ReadOnly = newReadOnlyCache ?? _inner.ToReadOnly();
    }

    public void Add(T item) => UpdateInternal(list => list.Add(item));
    void ICollection<T>.Clear() => UpdateInternal(list => list.Clear());
    public bool Contains(T item) => _inner.Contains(item);
    public void CopyTo(T[] array, int arrayIndex) => _inner.CopyTo(array, arrayIndex);
    public IEnumerator<T> GetEnumerator() => _inner.GetEnumerator();
    public int IndexOf(T item) => _inner.IndexOf(item);
    public void Insert(int index, T item) => UpdateInternal(list => list.Insert(index, item));
    /// <summary>
    /// The lambda runs synchronously inside UpdateInternal, so removed holds the result before it
    /// is returned.
    /// </summary>
    public bool Remove(T item) { bool removed = false; UpdateInternal(list => removed = list.Remove(item)); return removed; }
    public void RemoveAt(int index) => UpdateInternal(list => list.RemoveAt(index));
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public T this[int index]
    {
        get => _inner[index];
        set => UpdateInternal(list => list[index] = value);
    }

    public int Count => _inner.Count;
    public bool IsReadOnly => false;
    public IReadOnlyArray<T> ReadOnly
    {
        get => _readOnly;
        set => Notifier.SetProperty(ref _readOnly, value);
    }

    IReadOnlyArray IHasReadOnly.ReadOnly => ReadOnly;
    bool IList.IsFixedSize => false;
    bool IList.IsReadOnly => IsReadOnly;
    int ICollection.Count => Count;
    /// <summary>
    /// Reports whether the calling thread is currently allowed to mutate the collection.
    /// </summary>
    bool ICollection.IsSynchronized => _dispatcher.IsSynchronized;
    object ICollection.SyncRoot => this;

    object IList.this[int index]
    {
        get => this[index];
        set
        {
            // A null value fails this type test even when T allows null, so it is rejected with
            // ArgumentException.
            if (value is T variable)
            {
                this[index] = variable;
            }
            else
            {
                throw new ArgumentException("Wrong item type");
            }
        }
    }

    int IList.Add(object value)
    {
        if (value is T item)
        {
            Add(item);
            // The index is looked up after adding, so it is the position of the first equal item.
            return IndexOf(item);
        }
        else
        {
            throw new ArgumentException("Wrong item type");
        }
    }

    void IList.Clear() => UpdateInternal(list => list.Clear());

    bool IList.Contains(object value)
    {
        // A value of the wrong type gives false instead of throwing.
        return value is T tValue && Contains(tValue);
    }

    int IList.IndexOf(object value)
    {
        T tValue;
        if (value is T t)
        {
            tValue = t;
        }
        else
        {
            return -1;
        }

        return IndexOf(tValue);
    }

    void IList.Insert(int index, object value)
    {
        if (value is T item)
        {
            Insert(index, item);
        }
        else
        {
            throw new ArgumentException("Wrong item type");
        }
    }

    /// <summary>
    /// A value of the wrong type is ignored here, whereas Insert and the indexer throw for it.
    /// </summary>
    void IList.Remove(object value)
    {
        if (value is T item)
        {
            Remove(item);
        }
    }

    void IList.RemoveAt(int index) => RemoveAt(index);
    void ICollection.CopyTo(Array array, int index) => ((ICollection)_inner).CopyTo(array, index);

}
