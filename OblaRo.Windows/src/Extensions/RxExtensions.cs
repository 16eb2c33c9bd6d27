/*
 * Throttles an observable so a slow scheduler only ever delivers the newest pending notification.
 * Every source notification is materialized into one shared slot guarded by a lock, and the active
 * flag keeps at most one drain loop scheduled at a time. The loop takes and clears the slot,
 * delivers it, then reschedules itself if a newer notification arrived meanwhile.
 */
using System;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;

namespace OblaRo.Windows.Extensions
{
    public static class RxExtensions
    {
        public static IObservable<T> ObserveLatestOn<T>(this IObservable<T> source, IScheduler scheduler)
        {
            return Observable.Create<T>(observer =>
            {
                var gate = new object();
                var active = false;
                var cancelable = new MultipleAssignmentDisposable();
                var value = default(Notification<T>);

                var sourceSubscription = source.Materialize().Subscribe(thisNotification =>
                {
                    var hasAcquisition = false;

                    lock (gate)
                    {
                        // hasAcquisition shows whether a drain loop is already running; if so, the
                        // new notification only overwrites the slot. For example, if 2 and 3
                        // arrive while 1 is being delivered, only 3 is sent next.
                        hasAcquisition = active;
                        active = true;
                        value = thisNotification;
                    }

                    if (!hasAcquisition)
                    {
                        cancelable.Disposable = scheduler.Schedule(self =>
                        {
                            var notification = default(Notification<T>);

                            lock (gate)
                            {
                                notification = value;
                                value = null;
                            }

                            notification.Accept(observer);

                            bool hasMore;

                            lock (gate)
                            {
                                hasMore = active = value != null;
                            }

                            if (hasMore)
                            {
                                self();
                            }
                        });
                    }
                });

                var disposable = new CompositeDisposable(sourceSubscription, cancelable);
                return disposable;
            });
        }
    }
}
