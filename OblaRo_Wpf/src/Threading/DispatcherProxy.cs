/*
 * Wraps a WPF Dispatcher behind IDispatcher and queues every call at Normal priority with the
 * caller's cancellation token. Invoke blocks until the delegate has run. InvokeAsync normally
 * queues the work and returns its task. When the constructor flag is set and the caller is already
 * on the dispatcher's thread, the InvokeAsync overloads run the delegate at once through Invoke
 * and hand back a finished or directly awaited task instead of queuing it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace OblaRo.Threading
{
    public class DispatcherProxy : IDispatcher
    {
        public DispatcherProxy(System.Windows.Threading.Dispatcher dispatcher, bool dispatchAllSynchronouslyWhenSynchronized = false)
        {
            this.Source = dispatcher;
            this.DispatchAllSynchronouslyWhenSynchronized = dispatchAllSynchronouslyWhenSynchronized;
        }

        public void Invoke(Action action, CancellationToken token = default) => this.Source.Invoke(action, System.Windows.Threading.DispatcherPriority.Normal, token);

        public T Invoke<T>(Func<T> func, CancellationToken token = default) => this.Source.Invoke(func, System.Windows.Threading.DispatcherPriority.Normal, token);

        public Task InvokeAsync(Action action, CancellationToken token = default)
        {
            if (this.DispatchAllSynchronouslyWhenSynchronized && this.IsSynchronized)
            {
                this.Source.Invoke(action, System.Windows.Threading.DispatcherPriority.Normal, token);
                return Task.CompletedTask;
            }
            else
            {
                return this.Source.InvokeAsync(action, System.Windows.Threading.DispatcherPriority.Normal, token).Task;
            }
        }

        /// <summary>
        /// When the delegate returns a Task, queuing produces a task of a task. The outer task
        /// completes once the delegate has returned, and the inner one once its work is done.
        /// </summary>
        public async Task InvokeAsync(Func<Task> action, CancellationToken token = default)
        {
            if (this.DispatchAllSynchronouslyWhenSynchronized && this.IsSynchronized)
            {
                // Invoke runs the delegate and passes back the task it returned, and awaiting that
                // task waits for the asynchronous work itself.
                await this.Source.Invoke(action, System.Windows.Threading.DispatcherPriority.Normal, token);
                return;
            }
            var t = await this.Source.InvokeAsync(action, System.Windows.Threading.DispatcherPriority.Normal, token).Task;

            // Without this second await, the method would finish as soon as the delegate returned,
            // before its task completed.
            await t;
        }

        public Task<T> InvokeAsync<T>(Func<T> func, CancellationToken token = default)
        {
            if (this.DispatchAllSynchronouslyWhenSynchronized && this.IsSynchronized)
            {
                return Task.FromResult(this.Source.Invoke(func, System.Windows.Threading.DispatcherPriority.Normal, token));
            }
            else
            {
                return this.Source.InvokeAsync(func, System.Windows.Threading.DispatcherPriority.Normal, token).Task;
            }
        }

        public async Task<T> InvokeAsync<T>(Func<Task<T>> func, CancellationToken token = default)
        {
            if (this.DispatchAllSynchronouslyWhenSynchronized && this.IsSynchronized)
            {
                return await this.Source.Invoke(func, System.Windows.Threading.DispatcherPriority.Normal, token);
            }
            else
            {
                // The inner await gets the delegate's Task<T> from the queued operation, and the
                // outer await gets its result.
                return await (await this.Source.InvokeAsync(func, System.Windows.Threading.DispatcherPriority.Normal, token).Task);
            }
        }

        protected bool DispatchAllSynchronouslyWhenSynchronized { get; }

        /// <summary>
        /// Dispatcher.CheckAccess is true only when the caller is on the thread that owns this
        /// dispatcher.
        /// </summary>
        public bool IsSynchronized => this.Source.CheckAccess();

        public System.Windows.Threading.Dispatcher Source { get; }

        public Thread Thread => this.Source.Thread;
    }
}
