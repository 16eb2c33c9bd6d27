/*
 * Runs each delegate inline on the calling thread and wraps results in already-finished tasks, so
 * work routed through it stays on the caller's thread. Every call first checks IsSynchronized,
 * which ties callers to ThreadId when it is positive and admits any thread when it is zero or
 * negative.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using OblaRo.Services;

namespace OblaRo.Threading;
// ===============================================================

public class SynchronousDispatcher: IDispatcher
{
  public static IDispatcher Default { get; } = new SynchronousDispatcher();
  public int ThreadId { get; set; } = -1;
  /// <summary>
  /// With the default of -1 this is true on every thread; setting ThreadId to, say, 12 makes calls
  /// from any other managed thread fail VerifyAccess.
  /// </summary>
  public bool IsSynchronized => ThreadId <= 0 || Environment.CurrentManagedThreadId == ThreadId;


  public void Invoke(Action action, CancellationToken token = default)
  {
    VerifyAccess();
    token.ThrowIfCancellationRequested();
    action();
  }
  public T Invoke<T>(Func<T> func, CancellationToken token = default)
  {
    VerifyAccess();
    token.ThrowIfCancellationRequested();
    return func();
  }

  public Task InvokeAsync(Action action, CancellationToken token = default)
  {
    VerifyAccess();
    action();
    return Task.CompletedTask;
  }
  public Task InvokeAsync(Func<Task> asyncAction, CancellationToken token = default)
  {
    VerifyAccess();
    return asyncAction();
  }
  public Task<T> InvokeAsync<T>(Func<T> func, CancellationToken token = default)
  {
    VerifyAccess();
    return Task.FromResult(func());
  }
  public Task<T> InvokeAsync<T>(Func<Task<T>> asyncFunc, CancellationToken token = default)
  {
    VerifyAccess();
    return asyncFunc();
  }

  private void VerifyAccess()
  {
    Guard.IsTrue(IsSynchronized, "isSynchronized");
  }
}
