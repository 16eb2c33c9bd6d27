using System.Collections;
using System.Collections.Specialized;
using System.ComponentModel;

namespace OblaRo.Collections;

/// <summary>
/// A list that views bind to; its changes are made on the view's thread, and each change
/// publishes a new read-only snapshot.
/// </summary>
public interface IViewBoundCollection<T> : IList<T>, IList, IHasReadOnly<T>, INotifyCollectionChanged, INotifyPropertyChanged
{
    /// <summary>
    /// Replaces the contents with the given items.
    /// </summary>
    Task ReplaceAll(IReadOnlyArray<T> newItems);

    /// <summary>
    /// Removes every item.
    /// </summary>
    new Task Clear();

    /// <summary>
    /// Runs the action on the list on the view's thread.
    /// </summary>
    Task Update(Action<IList<T>>? updateAction);

    new int Count { get; }

    new T this[int index] { get; set; }
}
