/*
 * Tracks work items as one shared service instance, in an active list and an inactive list. Items
 * enter through AddActiveWork. RemoveActiveWork takes them out and keeps only those with errors or
 * results in the inactive list, where they stay until DismissInactiveWork. Each change runs under
 * SyncLock, copies the list sizes into the count properties and raises WorkCountChanged; the count
 * setters add their own property and event notifications only when a count actually changes.
 */
using System;
using System.Collections.Generic;
using OblaRo.Collections;
using OblaRo.Services;

namespace OblaRo.Threading
{
    [ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IWorkList))]
    public class WorkList : ServiceBase, IWorkList
    {
        protected IndexedList<IWork> ActiveWork { get; } = new IndexedList<IWork>();

        protected IndexedList<IWork> InactiveWork { get; } = new IndexedList<IWork>();

        public event EventHandler WorkCountChanged;

        public event EventHandler ActiveWorkCountChanged;

        public event EventHandler InactiveWorkCountChanged;

        public WorkList(Lazy<IOblaRoContext> oblaRoContext) : base(oblaRoContext)
        {
        }

        public void CancelActiveWork()
        {
            // GetWork returns a read-only view rather than a copy, so the items are copied under
            // the lock and cancelled afterwards.
            var workItems = new List<IWork>();
            using (TimedLocker.Lock(SyncLock))
            {
                // With its default arguments GetWork yields only active items, so inactive work is
                // never cancelled here.
                foreach (var workItem in GetWork())
                {
                    workItems.Add(workItem);
                }
            }

            foreach (var workItem in workItems)
            {
                workItem.TryCancel();
            }
        }

        /// <summary>
        /// WorkCountChanged is raised even when the item was not in the list and nothing changed.
        /// </summary>
        public void DismissInactiveWork(IWork work)
        {
            using (TimedLocker.Lock(SyncLock))
            {
                InactiveWork.Remove(work);
                InactiveWorkCount = InactiveWork.Count;

                Notifier.RaiseEvent(WorkCountChanged);
            }
        }

        /// <summary>
        /// Returns the lists' read-only views rather than snapshots. With both flags set the two
        /// views are joined, and with neither the shared empty array comes back.
        /// </summary>
        public IReadOnlyArray<IWork> GetWork(bool includeActive = true, bool includeInactive = false)
        {
            if (includeActive || includeInactive)
            {
                if (includeInactive && includeActive)
                {
                    return ReadOnlyArray.Create(ActiveWork.ReadOnly, InactiveWork.ReadOnly);
                }

                if (includeActive)
                {
                    return ActiveWork.ReadOnly;
                }

                if (includeInactive)
                {
                    return InactiveWork.ReadOnly;
                }
            }

            return ReadOnlyArray<IWork>.Empty;
        }

        public void AddActiveWork(IWork work)
        {
            using (TimedLocker.Lock(SyncLock))
            {
                ActiveWork.Add(work);
                ActiveWorkCount = ActiveWork.Count;

                Notifier.RaiseEvent(WorkCountChanged);
            }
        }

        public void RemoveActiveWork(IWork work)
        {
            using (TimedLocker.Lock(SyncLock))
            {
                ActiveWork.Remove(work);
                // Work that ends with no errors, no results and no result hint is dropped entirely
                // instead of being kept as inactive.
                if (work.HasErrors || work.HasResults || work.ExecutionHint.HasResults())
                {
                    InactiveWork.Add(work);
                }

                // Both counts are set only after both lists have changed, so each setter's
                // notifications see the final state.
                ActiveWorkCount = ActiveWork.Count;
                InactiveWorkCount = InactiveWork.Count;

                Notifier.RaiseEvent(WorkCountChanged);
            }
        }

        #region Private Fields 

        private int _activeWorkCount;

        private int _inactiveWorkCount;

        #endregion

        #region ViewModel Properties

        public int ActiveWorkCount
        {
            get => _activeWorkCount;
            private set
            {
                // A false result is treated as no change, and in that case none of the
                // notifications below fire.
                if (!Notifier.SetProperty(ref _activeWorkCount, value))
                {
                    return;
                }

                // On a change, the derived flags are announced first, then ActiveWorkCountChanged,
                // then ActiveWorkCount itself.
                OnPropertyChanged(nameof(HasActiveWork));
                OnPropertyChanged(nameof(HasMultipleActiveWork));

                Notifier.RaiseEvent(ActiveWorkCountChanged);
                OnPropertyChanged(nameof(ActiveWorkCount));
            }
        }

        public int InactiveWorkCount
        {
            get => _inactiveWorkCount;
            private set
            {
                if (!Notifier.SetProperty(ref _inactiveWorkCount, value))
                {
                    return;
                }

                OnPropertyChanged(nameof(HasInactiveWork));

                Notifier.RaiseEvent(InactiveWorkCountChanged);
                OnPropertyChanged(nameof(InactiveWorkCount));
            }
        }

        /// <summary>
        /// True from two active items upward; a single item makes HasActiveWork true but not this.
        /// </summary>
        public bool HasMultipleActiveWork => ActiveWorkCount > 1;

        public bool HasActiveWork => ActiveWorkCount > 0;

        public bool HasInactiveWork => InactiveWorkCount > 0;

        #endregion
    }
}
