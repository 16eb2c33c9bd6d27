/*
 * Keeps the shared registry of background operations and work items, moving each work item from an
 * active list to an inactive list as it begins and ends. Operations created here get this queue as
 * their work list, and CancelActiveWork reaches each operation in the registry. OnWorkBegin and
 * OnWorkEnd are meant to be called in pairs for each item: begin counts case-bound work and adds
 * it to ActiveWork, end removes it and undoes the count only if the removal succeeded. The count
 * setters turn list size changes into property and event notifications. SuspendCaseActivity and
 * ResumeCaseActivity bracket a period in which case-bound work is refused.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Models;
using OblaRo.Services;

namespace OblaRo.Threading
{
    /// <summary>
    /// Registered as a single instance, so callers that resolve it share these lists and the one
    /// case counter.
    /// </summary>
    [ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IWorkQueue))]
    public class WorkQueue : OblaRo.Services.ServiceBase, IWorkQueue
    {
        /// <summary>
        /// Backing fields that mirror the list sizes; the setters that write them are called only
        /// while the queue lock is held.
        /// </summary>
        int _activeWorkCount;
        int _inactiveWorkCount;

        /// <summary>
        /// OnWorkBegin treats a failed TryIncrement as a suspension and refuses the work; OnWorkEnd
        /// decrements it.
        /// </summary>
        protected SuspendableCounter CaseActivityCounter { get; } = new SuspendableCounter();

        public WorkQueue(Lazy<IOblaRoContext> oblaRoContext)
            : base(oblaRoContext)
        {
            Operations = new List<IBackgroundOperation>();
            ActiveWork = new List<IWork>();
            InactiveWork = new List<IWork>();
        }

        /// <summary>
        /// Blocks new case-bound work, then polls every 100 ms until running case work drains,
        /// showing the remaining count.
        /// </summary>
        public async Task SuspendCaseActivity()
        {
            CaseActivityCounter.AddSuspension();
            // If no case work is running, the loop is skipped and the message is expired straight
            // away.
            var msg = OblaRoContext.CommandManager.CommandContext.NotificationService.SendMessage("Waiting for tasks...", 0);
            while (CaseActivityCounter.Count > 0)
            {
                await Task.Delay(100);
                msg.Message = $@"Waiting for background tasks ({CaseActivityCounter.Count})...";
            }
            msg.Expire();
        }

        /// <summary>
        /// Must pair with each SuspendCaseActivity; otherwise case-bound work keeps being refused.
        /// </summary>
        public void ResumeCaseActivity()
        {
            CaseActivityCounter.RemoveSuspension();
        }

        public event EventHandler WorkCountChanged;
        public event EventHandler ActiveWorkCountChanged;
        public event EventHandler InactiveWorkCountChanged;

        public IBackgroundOperation CreateOperation(string name, IDispatcher dispatcher, object tokenSyncRoot = null)
        {
            return CreateOperationInternal(name, dispatcher, true, tokenSyncRoot);
        }

        public void CancelActiveWork()
        {
            // The queue lock is held while each operation takes its own token lock inside
            // CancelAllTokens; operations that are not cancellable return without doing anything.
            using (TimedLocker.Lock(SyncLock, false))
                Operations.ForEach(o => o.CancelAllTokens());
        }

        public void DismissInactiveWork(IWork work)
        {
            using (TimedLocker.Lock(SyncLock, false))
            {
                // Removing work that is not in the list changes nothing, but WorkCountChanged is
                // still raised.
                InactiveWork.Remove(work);
                InactiveWorkCount = InactiveWork.Count;
                Notifier.RaiseEvent(WorkCountChanged);
            }
        }

        /// <summary>
        /// Returns snapshots so callers can enumerate without holding the lock; both flags false
        /// yields the empty array.
        /// </summary>
        public IReadOnlyArray<IWork> GetWork(bool includeActive = true, bool includeInactive = false)
        {
            if (includeActive || includeInactive)
            {
                using (TimedLocker.Lock(SyncLock, true))
                {
                    if (includeInactive && includeActive)
                        return ReadOnlyArray.Create(ActiveWork.ToArray().AsReadOnlyArray(), InactiveWork.ToArray().AsReadOnlyArray());
                    if (includeActive)
                        return ActiveWork.ToArray().AsReadOnlyArray();
                    if (includeInactive)
                        return InactiveWork.ToArray().AsReadOnlyArray();
                }
            }

            return ReadOnlyArray<IWork>.Empty;
        }

        public IReadOnlyArray<IWork> GetInactiveWork()
        {
            using (TimedLocker.Lock(SyncLock, true))
                return InactiveWork.ToArray().AsReadOnlyArray();
        }

        /// <summary>
        /// Case-bound work is refused while suspended: it is cancelled and the cancellation thrown,
        /// so it never enters ActiveWork.
        /// </summary>
        public void OnWorkBegin(IWork work)
        {
            if (work.IsActiveCaseRequired && !CaseActivityCounter.TryIncrement())
            {
                work.TryCancel();
                // Throws the token's cancellation if it has one; the plain exception covers tokens
                // that do not throw.
                work.ThrowIfCancellationRequested();
                throw new OperationCanceledException();
            }

            using (TimedLocker.Lock(SyncLock, false))
            {
                // The item is added only after the counter increment succeeded, so each case-bound
                // item in ActiveWork has been counted exactly once.
                ActiveWork.Add(work);
                ActiveWorkCount = ActiveWork.Count;
                Notifier.RaiseEvent(WorkCountChanged);
            }
        }

        /// <summary>
        /// Finished work is kept as inactive only when it has errors or results to show the user.
        /// </summary>
        public void OnWorkEnd(IWork work)
        {
            bool success = false;
            bool caseActive;
            using (TimedLocker.Lock(SyncLock, false))
            {
                success = ActiveWork.Remove(work);
                if (work.HasErrors || work.HasResults || work.ExecutionHint.HasResults())
                    InactiveWork.Add(work);
                // Both counts are refreshed in the same locked step, so listeners of either one
                // see the state after the move.
                ActiveWorkCount = ActiveWork.Count;
                InactiveWorkCount = InactiveWork.Count;
                Notifier.RaiseEvent(WorkCountChanged);
            }

            // The counter is decremented only if the work was actually active, matching the
            // increment made in OnWorkBegin.
            caseActive = work.IsActiveCaseRequired;
            if (success && caseActive)
                CaseActivityCounter.Decrement();
        }

        /// <summary>
        /// These aliases route to the same begin and end logic, so a refused item throws from
        /// AddActiveWork as well.
        /// </summary>
        public void AddActiveWork(IWork work) => OnWorkBegin(work);

        public void RemoveActiveWork(IWork work) => OnWorkEnd(work);

        IBackgroundOperation CreateOperationInternal(string name, IDispatcher dispatcher, bool isCancellable, object tokenSyncRoot)
        {
            // The operation is built outside the lock; only the insert into Operations is locked.
            var op = new BackgroundOperation(name, isCancellable, dispatcher, tokenSyncRoot, this);
            using (TimedLocker.Lock(SyncLock, true))
                Operations.Add(op);
            return op;
        }

        protected List<IBackgroundOperation> Operations { get; }

        protected List<IWork> ActiveWork { get; }

        protected List<IWork> InactiveWork { get; }

        public int ActiveWorkCount
        {
            get => _activeWorkCount;
            private set
            {
                // SetProperty returns false for an unchanged value, so setting an equal count
                // raises nothing; the derived flags are raised before the count itself.
                if (!Notifier.SetProperty(ref _activeWorkCount, value))
                    return;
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
                    return;
                OnPropertyChanged(nameof(HasInactiveWork));
                Notifier.RaiseEvent(InactiveWorkCountChanged);
                OnPropertyChanged(nameof(InactiveWorkCount));
            }
        }

        /// <summary>
        /// E.g. with two running items ActiveWorkCount is 2, so this flag and HasActiveWork are
        /// both true; both are refreshed only through the ActiveWorkCount setter.
        /// </summary>
        public bool HasMultipleActiveWork => ActiveWorkCount > 1;

        public bool HasActiveWork => ActiveWorkCount > 0;

        /// <summary>
        /// Reads the counter directly without taking the queue lock.
        /// </summary>
        public int CaseActivityCount => CaseActivityCounter.Count;

        public bool HasInactiveWork => InactiveWorkCount > 0;
    }
}
