namespace OblaRo.Extensions;

public static class TaskExtensions
{
    /// <summary>
    /// Logs the fault of a task that nobody awaits, under the given aspect; cancellation is not a
    /// fault. The returned task never faults.
    /// </summary>
    public static Task HandleFaulted(this Task task, LogAspect aspect = LogAspect.Tasks_BackgroundOperation)
    {
        return task.ContinueWith(t =>
        {
            if (t.IsFaulted && t.Exception != null)
            {
                Log.Handle(t.Exception, aspect, true);
            }
        }, TaskScheduler.Default);
    }

    /// <summary>
    /// True while the task has not yet run to completion, faulted or been cancelled.
    /// </summary>
    public static bool IsActive(this Task task) => !task.IsCompleted;

    public static Task HandleFaulted(this ValueTask task, LogAspect aspect = LogAspect.Tasks_BackgroundOperation)
    {
        return task.AsTask().HandleFaulted(aspect);
    }
}
