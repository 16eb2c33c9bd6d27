using System;
using System.Threading.Tasks;
using System.Windows.Threading;
using OblaRo.Extensions;

namespace OblaRo.Windows.Extensions
{
    public static class DispatcherExtensions
    {
        /// <summary>
        /// Runs the action at once when called on the dispatcher's thread, otherwise queues it at
        /// the priority given; the task ends when the action has run, faulted when it threw.
        /// </summary>
        public static Task InvokeAsyncChecked(this Dispatcher dispatcher, Action action, DispatcherPriority priority = DispatcherPriority.Normal)
        {
            if (!dispatcher.CheckAccess())
                return dispatcher.InvokeAsync(action, priority).Task;

            try
            {
                action();
                return Task.CompletedTask;
            }
            catch (Exception ex)
            {
                var failed = new TaskCompletionSource<bool>();
                failed.SetException(ex);
                return failed.Task;
            }
        }
    

        /// <summary>
        /// Logs a failure of the queued work, as <see cref="TaskExtensions.HandleFaulted(Task, LogAspect)"/>
        /// does for a task.
        /// </summary>
        public static Task HandleFaulted(this DispatcherOperation operation, LogAspect aspect = LogAspect.Tasks_BackgroundOperation) =>
            operation.Task.HandleFaulted(aspect);
    }
}
