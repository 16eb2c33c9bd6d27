using System.Collections;
using System.Collections.Specialized;

namespace OblaRo.Collections;

/// <summary>
/// A list that views bind to. Its contents change on the dispatcher of the view, so changes made
/// from other threads are awaited; <see cref="IHasReadOnly{T}.ReadOnly"/> is a snapshot taken
/// after each change.
/// </summary>
public interface IViewBoundCollection<T> : IList<T>, IList, INotifyCollectionChanged, IObservableObject, IHasReadOnly<T>
{
    /// <summary>
    /// Replaces the contents with <paramref name="newItems"/>.
    /// </summary>
    Task ReplaceAll(IReadOnlyArray<T> newItems);

    /// <summary>
    /// Removes every item.
    /// </summary>
    new Task Clear();

    /// <summary>
    /// Runs <paramref name="updateAction"/> on the list on the dispatcher of the view.
    /// </summary>
    Task Update(Action<IList<T>>? updateAction);
}
