/*
 * Schedules each delegate as a new task on the given TaskScheduler with the stored creation
 * options. The Invoke overloads block until that task finishes, and the InvokeAsync overloads hand
 * back a task for it. The static instances cover the default pool, long-running work and
 * CurrentThreadTaskScheduler.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using OblaRo.Extensions;

namespace OblaRo.Threading;
// ===============================================================

public class TaskDispatcher: IDispatcher
{
  public static TaskDispatcher Default { get; } = new TaskDispatcher(TaskScheduler.Default);
  public static TaskDispatcher LongRunning { get; } = new TaskDispatcher(TaskScheduler.Default, TaskCreationOptions.LongRunning);
  public static TaskDispatcher CurrentThread { get; } = new TaskDispatcher(CurrentThreadTaskScheduler.Default);

  public TaskDispatcher(TaskScheduler scheduler, TaskCreationOptions options = TaskCreationOptions.None)
  {
    TaskCreationOptions = options;
    Scheduler           = scheduler;
  }
  public TaskScheduler     Scheduler           { get; }
  public TaskCreationOptions              TaskCreationOptions { get; }
  /// <summary>
  /// True on any thread-pool thread, whichever scheduler started the code.
  /// </summary>
  public bool IsSynchronized => Thread.CurrentThread.IsThreadPoolThread;


  public void Invoke(Action action, CancellationToken token = default) =>
    Task.Factory.StartNew(action, token, TaskCreationOptions, Scheduler).Wait(token);
  /// <summary>
  /// Result blocks the caller and, if func throws, surfaces the error wrapped in an
  /// AggregateException.
  /// </summary>
  public T Invoke<T>(Func<T> func, CancellationToken token = default) =>
    Task.Factory.StartNew(func, token, TaskCreationOptions, Scheduler).Result;

  public Task InvokeAsync(Action action, CancellationToken token = default) =>
    Task.Factory.StartNew(action, token, TaskCreationOptions, Scheduler);
  /// <summary>
  /// StartNew with a Func&lt;Task&gt; yields a Task&lt;Task&gt;. The first await gets the inner
  /// task and the second waits for it, so completion and errors reflect the whole asynchronous body
  /// rather than just its synchronous start.
  /// </summary>
  public async Task InvokeAsync(Func<Task> asyncAction, CancellationToken token = default) =>
    await await Task.Factory.StartNew(asyncAction, token, TaskCreationOptions, Scheduler);
  public Task<T> InvokeAsync<T>(Func<T> func, CancellationToken token = default) =>
    Task.Factory.StartNew(func, token, TaskCreationOptions, Scheduler);
  public async Task<T> InvokeAsync<T>(Func<Task<T>> asyncFunc, CancellationToken token = default) =>
    await await Task.Factory.StartNew(asyncFunc, token, TaskCreationOptions, Scheduler);
}
