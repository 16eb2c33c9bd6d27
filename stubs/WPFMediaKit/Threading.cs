// Stand-in for WPFMediaKit (not served by the package registry).
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace WPFMediaKit.Threading
{
    /// <summary>Runs work, one item after another, on a thread of its own.</summary>
    public class WorkDispatcher
    {
        private readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();

        /// <summary>Gets the dispatcher's thread; null until it is started.</summary>
        public Thread DispatcherThread { get; private set; }

        /// <summary>Gets whether the dispatcher stopped, or is stopping, taking work.</summary>
        public bool ShuttingOrShutDown => _queue.IsAddingCompleted;

        /// <summary>Starts the dispatcher's thread, in the apartment given, unless it runs already.</summary>
        internal void Start(ApartmentState apartmentState)
        {
            lock (_queue)
            {
                if (DispatcherThread is not null)
                    return;
                DispatcherThread = new Thread(Run) { IsBackground = true, Name = nameof(WorkDispatcher) };
                DispatcherThread.SetApartmentState(apartmentState);
                DispatcherThread.Start();
            }
        }

        /// <summary>Queues work to run on the dispatcher's thread.</summary>
        public void BeginInvoke(Action action) => _queue.Add(action);

        public Task InvokeAsync(Action action) => InvokeAsync(() =>
        {
            action();
            return true;
        });

        public Task<T> InvokeAsync<T>(Func<T> func)
        {
            var source = new TaskCompletionSource<T>();
            BeginInvoke(() =>
            {
                try
                {
                    source.TrySetResult(func());
                }
                catch (Exception ex)
                {
                    source.TrySetException(ex);
                }
            });
            return source.Task;
        }

        public Task InvokeAsync(Func<Task> asyncAction) => InvokeAsync<Task>(asyncAction).Unwrap();

        /// <summary>Stops taking work; the thread ends once the work queued runs.</summary>
        public void Shutdown() => _queue.CompleteAdding();

        internal bool CheckAccess() => DispatcherThread is null || Thread.CurrentThread == DispatcherThread;

        private void Run()
        {
            foreach (var action in _queue.GetConsumingEnumerable())
                action();
        }
    }

    /// <summary>An object whose work runs on a <see cref="WorkDispatcher"/>.</summary>
    public abstract class WorkDispatcherObject
    {
        public WorkDispatcher Dispatcher { get; } = new WorkDispatcher();

        /// <summary>Starts the dispatcher's thread, in the apartment given, unless it runs already.</summary>
        public void EnsureThread(ApartmentState apartmentState) => Dispatcher.Start(apartmentState);

        /// <summary>Throws unless called on the dispatcher's thread (or before it is started).</summary>
        /// <exception cref="InvalidOperationException">Called on another thread.</exception>
        public void VerifyAccess()
        {
            if (!Dispatcher.CheckAccess())
                throw new InvalidOperationException("The object can only be used on its dispatcher's thread.");
        }
    }
}
