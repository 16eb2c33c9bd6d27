/*
 * Tracks work items as active or inactive and raises an event when either count or the total
 * changes. It creates named background operations, cancels active work and dismisses single
 * inactive items.
 */
using System;

using OblaRo.Collections;

namespace OblaRo.Threading {
  public interface IWorkQueue : ICaseActivity, IWorkList {
    event EventHandler ActiveWorkCountChanged;
    event EventHandler InactiveWorkCountChanged;
    event EventHandler WorkCountChanged;
    IBackgroundOperation CreateOperation(string name,
        IDispatcher dispatcher = null, object tokenSyncRoot = null);
    void OnWorkBegin(IWork work);
    void OnWorkEnd(IWork work);
    /// <summary>
    /// With the default arguments, only active work is returned; set includeInactive to add
    /// inactive items.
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
}
