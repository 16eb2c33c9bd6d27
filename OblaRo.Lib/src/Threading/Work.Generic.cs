/*
 * Extends Work with a typed result. It passes no completion source to the base, so the base relies
 * on these overrides, which drive a TaskCompletionSource<TOutput> instead.
 */
using System;
using System.Threading.Tasks;
using OblaRo.Services;

namespace OblaRo.Threading;
// ===============================================================

public class Work<TOutput>: Work
{
  private readonly TaskCompletionSource<TOutput> _workCompletionSource = new();


  public Work(ExecutionToken token, WorkDelegate work,
              ExecutionHint hint = ExecutionHint.None, int delayMilliseconds = 0,
              IExecutionStatus status = null)
    : base(null, token, WorkInput.Empty, work, hint, delayMilliseconds, status)
  { }
  public Work(ExecutionToken token, WorkInput input, WorkDelegate work,
              ExecutionHint hint = ExecutionHint.None, int delayMilliseconds = 0,
              IExecutionStatus status = null)
    : base(null, token, input, work, hint, delayMilliseconds, status)
  { }


  public new Task<TOutput> Run()
  {
    // The cast holds because base.Run returns Task, which this class routes through GetWorkTask to
    // the typed source.
    return (Task<TOutput>) base.Run();
  }

  protected override void OnWorkComplete(WorkOutput output)
  {
    OnWorkEnd();

    // The delegate must produce a WorkOutput<TOutput>, as WorkFunc<TOutput> does; the empty output
    // of an action-style delegate fails the guard.
    var res = output as WorkOutput<TOutput>;
    Guard.IsNotNull(res);
    _workCompletionSource.TrySetResult(res.Value);
  }
  protected override bool SetWorkCancelled(System.Threading.CancellationToken token = default)
  {
    return _workCompletionSource.TrySetCanceled(token);
  }
  protected override bool SetWorkException(Exception ex)
  {
    return _workCompletionSource.TrySetException(ex);
  }
  protected override Task GetWorkTask()
  {
    return _workCompletionSource.Task;
  }

  public new Task<TOutput> Task => _workCompletionSource.Task;
}
