using System;
using System.Threading;
using System.Threading.Tasks;

namespace OblaRo.Threading
{
    public static class TaskHelper
    {
        /// <summary>
        /// Runs inline when already on a pool thread to avoid another hop; otherwise queues on the
        /// pool. Inline exceptions throw to the caller rather than faulting the task.
        /// </summary>
        public static Task RunChecked(Action action)
        {
            if (Thread.CurrentThread.IsThreadPoolThread)
            {
                action.Invoke();
                return Task.CompletedTask;
            }

            return Task.Run(action);
        }

        /// <summary>
        /// On a pool thread the delegate's own task is returned, so its synchronous part runs on
        /// this thread.
        /// </summary>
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
