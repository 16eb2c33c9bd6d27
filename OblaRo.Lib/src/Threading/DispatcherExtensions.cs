/*
 * Extension helpers that run a delegate directly when the caller is already on the dispatcher's
 * thread, or when there is no dispatcher at all. Otherwise they hand the delegate to the
 * dispatcher's Invoke or InvokeAsync. Because of this, code can call them from any thread without
 * testing IsSynchronized itself.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace OblaRo.Threading
{
    public static class DispatcherExtensions
    {
        /// <summary>
        /// Throws InvalidOperationException when called off the dispatcher's thread; use it to
        /// assert that the current code is already synchronized.
        /// </summary>
        public static void ThrowIfNotSynchronized (this IDispatcher d)
        {
            if (!d.IsSynchronized)
                throw new InvalidOperationException ("Access to the dispatcher's thread is not permitted.");
        }
        
        public static void InvokeChecked (this IDispatcher? d, Action action, CancellationToken token = default (CancellationToken))
        {
            // A null dispatcher makes the condition true, so the action runs inline; on this path
            // the cancellation token is not consulted.
            if (d?.IsSynchronized ?? true)
            {
                action ();
                return;
            }

            d.Invoke (action, token);
        }

        public static T InvokeChecked<T> (this IDispatcher? d, Func<T> func, CancellationToken token = default (CancellationToken))
        {
            if (d?.IsSynchronized ?? true)
                return func ();

            return d.Invoke (func, token);
        }

        /// <summary>
        /// On the inline path the action finishes before this returns, and any exception from it is
        /// thrown to the caller instead of being carried in a task; the result is an already
        /// completed task.
        /// </summary>
        public static Task InvokeAsyncChecked (this IDispatcher? d, Action action, CancellationToken token = default (CancellationToken))
        {
            if (d?.IsSynchronized ?? true)
            {
                action ();
                return Task.CompletedTask;
            }
            
            return d.InvokeAsync (action, token);
        }

        public static Task<T> InvokeAsyncChecked<T> (this IDispatcher? d, Func<T> func, CancellationToken token = default (CancellationToken))
        {
            if (d?.IsSynchronized ?? true)
                return Task.FromResult (func ());

            return d.InvokeAsync (func, token);
        }

        /// <summary>
        /// Async, so both branches are awaited here, and an exception from asyncAction on the
        /// inline path is carried by the returned task rather than thrown on the call.
        /// </summary>
        public static async Task InvokeAsyncChecked (this IDispatcher? d, Func<Task> asyncAction, CancellationToken token = default)
        {
            if (d?.IsSynchronized ?? true)
            {
                await asyncAction ();
                return;
            }
                
            await d.InvokeAsync (asyncAction, token);
        }

        public static async Task<T> InvokeAsyncChecked<T> (this IDispatcher? d, Func<Task<T>> asyncFunc, CancellationToken token = default)
        {
            if (d?.IsSynchronized ?? true)
                return await asyncFunc ();
                
            return await d.InvokeAsync (asyncFunc, token);
        }
    }
}
