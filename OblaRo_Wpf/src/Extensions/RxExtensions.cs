/*
 * Delivers a source's notifications on a scheduler, keeping only the newest one that is still
 * waiting. Any value that arrives while an earlier one waits replaces it. A shared gate guards the
 * pending notification and an active flag, so at most one drain runs on the scheduler at a time.
 */
using System;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;

namespace OblaRo.Extensions;
public static class RxExtensions
{
    public static IObservable<T> ObserveLatestOn<T> ( this IObservable<T> source, IScheduler scheduler )
    {
        return Observable.Create<T> ( observer =>
        {
            // Holds only the latest unsent notification; a newer one overwrites it.
            Notification<T>? outsideNotification = null;
            var gate = new object ();
            bool active = false;
            var cancelable = new MultipleAssignmentDisposable ();

            var disposable = source.Materialize ().Subscribe ( thisNotification =>
            {
                var wasNotStarted = false;

                lock ( gate )
                {
                    wasNotStarted = !active;
                    active = true;

                    outsideNotification = thisNotification;
                }

                // Only the call that switches from idle to active schedules work; later calls just
                // replace the pending value.
                if ( wasNotStarted )
                {
                    cancelable.Disposable = scheduler.Schedule ( self =>
                    {
                        Notification<T> notification = null;

                        lock ( gate )
                        {
                            notification = outsideNotification;
                            outsideNotification = null;
                        }

                        notification.Accept ( observer );

                        var hasPendingNext = false;

                        // If a newer notification arrived while the observer was running, active
                        // stays true and the action reschedules itself to send it; otherwise it
                        // goes idle.
                        lock ( gate )
                        {
                            if ( outsideNotification != null )
                            {
                                hasPendingNext = true;
                                active = true;
                            }
                            else
                                active = false;
                        }

                        if ( hasPendingNext )
                            self ();
                    } );
                }
            } );

            return new CompositeDisposable { disposable, cancelable };
        } );
    }
}
