/*
 * Helpers that turn synchronous or asynchronous work into tasks. The InvokeOnThreadPool overloads
 * delegate to RunChecked, which runs work inline when the caller is already a thread-pool thread
 * and otherwise queues it with Task.Run. InvokeAndReturnAsTask captures a result or an exception
 * as an already finished task. InvokeWithRetries repeats work with a delay until it succeeds, runs
 * out of time, or runs out of retries.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace OblaRo.Threading
{
    public static class TaskHelper
    {
        public static Task InvokeOnThreadPool(Action action) => RunChecked(action);

        public static Task InvokeOnThreadPool(Func<Task> asyncAction) => RunChecked(asyncAction);

        public static Task<TResult> InvokeOnThreadPool<TResult>(Func<Task<TResult>> asyncFunc) => RunChecked(asyncFunc);

        /// <summary>
        /// Runs the action on the calling thread and hands back its outcome as a finished task:
        /// completed, or faulted with what it threw.
        /// </summary>
        public static Task InvokeAndReturnAsTask(this Action action)
        {
            try
            {
                action.Invoke();
                return Task.CompletedTask;
            }
            catch (Exception ex)
            {
                return Task.FromException(ex);
            }
        }

        /// <summary>
        /// Works like the action form, but a successful call gives a completed task carrying func's
        /// result.
        /// </summary>
        public static Task<TResult> InvokeAndReturnAsTask<TResult>(Func<TResult> func)
        {
            try
            {
                return Task.FromResult(func.Invoke());
            }
            catch (Exception ex)
            {
                return Task.FromException<TResult>(ex);
            }
        }

        /// <summary>
        /// Runs the action until it succeeds, waiting <paramref name="retryMilliseconds"/> between
        /// tries, for at most <paramref name="timeoutMilliseconds"/> and <paramref name="maxRetries"/>
        /// retries; then the last failure is thrown. Each failure is first handed to
        /// <paramref name="onException"/>, which can stop the retries by throwing.
        /// </summary>
        public static Task InvokeWithRetries(Action action, Action<Exception> onException = null,
            int retryMilliseconds = 100, int timeoutMilliseconds = 3000, int maxRetries = int.MaxValue)
        {
            // The action is wrapped as a task-returning delegate so both overloads share one retry
            // loop; the wrapper is not async, so the action's exception is thrown at the await
            // inside that loop's try.
            return InvokeWithRetries(() =>
            {
                action();
                return Task.CompletedTask;
            }, onException, retryMilliseconds, timeoutMilliseconds, maxRetries);
        }

        public static async Task InvokeWithRetries(Func<Task> action, Action<Exception> onException = null,
            int retryMilliseconds = 100, int timeoutMilliseconds = 3000, int maxRetries = int.MaxValue)
        {
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            var retries = 0;

            while (true)
            {
                try
                {
                    await action();
                    return;
                }
                catch (Exception ex) when (!(ex is OperationCanceledException))
                {
                    onException?.Invoke(ex);

                    // The timeout check looks ahead: with the defaults, a failure at 2950 ms gives
                    // 2950 + 100 = 3050 > 3000, so it rethrows instead of waiting again.
                    // maxRetries counts retries, not calls, so maxRetries 2 allows three calls.
                    if (retries >= maxRetries || stopwatch.ElapsedMilliseconds + retryMilliseconds > timeoutMilliseconds)
                    {
                        throw;
                    }
                }

                retries++;
                await Task.Delay(retryMilliseconds);
            }
        }

        public static Task RunChecked(Action action)
        {
            // When the caller is already on a pool thread, the action runs inline without queueing
            // another work item, and its exception is thrown straight to the caller instead of
            // landing in a returned task.
            if (Thread.CurrentThread.IsThreadPoolThread)
            {
                action.Invoke();
                return Task.CompletedTask;
            }

            return Task.Run(action);
        }

        public static Task RunChecked(Func<Task> asyncAction)
        {
            if (Thread.CurrentThread.IsThreadPoolThread)
                return asyncAction.Invoke();
            return Task.Run(asyncAction);
        }

        public static async Task<TResult> RunChecked<TResult>(Func<Task<TResult>> asyncFunc)
        {
            if (Thread.CurrentThread.IsThreadPoolThread)
                return await asyncFunc.Invoke();
            return await Task.Run(asyncFunc);
        }
    }
}
