/*
 * Keeps work items in active and inactive groups. Work is added and removed as active, listed by
 * group, cancelled while active and dismissed while inactive, with count properties and a change
 * event per count.
 */
using OblaRo.Collections;

namespace OblaRo.Threading;

public interface IWorkList
{
    event EventHandler? ActiveWorkCountChanged;
    event EventHandler? InactiveWorkCountChanged;
    event EventHandler? WorkCountChanged;

    void AddActiveWork(IWork work);
    void RemoveActiveWork(IWork work);
    /// <summary>
    /// With the defaults only active work is returned; pass includeInactive true to add inactive
    /// items.
    /// </summary>
    IReadOnlyArray<IWork> GetWork(bool includeActive = true, bool includeInactive = false);
    void CancelActiveWork();
    void DismissInactiveWork(IWork work);

    bool HasActiveWork { get; }
    bool HasMultipleActiveWork { get; }
    int ActiveWorkCount { get; }
    bool HasInactiveWork { get; }
    int InactiveWorkCount { get; }
}
