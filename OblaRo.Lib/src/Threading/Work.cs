/*
 * Wraps a WorkDelegate as a cancellable, observable unit of work that starts at most once. Run
 * marks it started under a lock and launches RunInternal, which honours the cancellation token and
 * an optional delay. RunInternal then hands the delegate to the token's dispatcher through
 * InvokeWork. InvokeWork registers the work with its ExecutionToken, calls the delegate, and on
 * failure lets Errored handlers ask for a retry. The outcome goes into a completion source whose
 * task callers see as Task, and subclasses replace the Set and GetWorkTask hooks to use their own
 * source.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using OblaRo.Extensions;
using OblaRo.Services;

namespace OblaRo.Threading;
// ==============================================================

public class Work: ExecutionStatus, IWork
{
  public event EventHandler<WorkErrorEventArgs>   Errored;

  /// <summary>
  /// Null when a subclass supplies its own completion source, which is why the hooks below use
  /// null-conditional access.
  /// </summary>
  private readonly TaskCompletionSource     _workCompletionSource;
  private readonly object                   SyncLock = new();
  private          bool                     _hasStarted;
  private          bool                     _isRunning;

  public Work(ExecutionToken token, WorkDelegate work,
              ExecutionHint hint = ExecutionHint.None, int delayMilliseconds = 0,
              IExecutionStatus status = null)
    : this(new TaskCompletionSource(), token, WorkInput.Empty, work, hint, delayMilliseconds, status)
  { }
  public Work(ExecutionToken token, WorkInput input, WorkDelegate work,
              ExecutionHint hint = ExecutionHint.None, int delayMilliseconds = 0,
              IExecutionStatus status = null)
      : this(new TaskCompletionSource(), token, input, work, hint, delayMilliseconds, status)
  {
    ExecutionToken = token;
    WorkDelegate   = work;
    WorkInput      = input ?? WorkInput.Empty;
    Dispatcher     = token.Dispatcher;
    Delay          = TimeSpan.FromMilliseconds(delayMilliseconds);
    CreatedTime    = DateTime.Now;
    if (string.IsNullOrWhiteSpace(Title))
    {
      Title = token.OperationName;
    }
  }
  /// <summary>
  /// Work scheduled on TaskDispatcher.LongRunning gets the IsLongRunning hint added without the
  /// caller passing it.
  /// </summary>
  protected Work(TaskCompletionSource workCompletionSource, ExecutionToken token, WorkInput input, WorkDelegate work,
                 ExecutionHint hint = ExecutionHint.None, int delayMilliseconds = 0,
                 IExecutionStatus status = null)
    : base(status, ReferenceEquals(token.Dispatcher, TaskDispatcher.LongRunning) ? hint | ExecutionHint.IsLongRunning : hint, token.CancellationToken)
  {
    _workCompletionSource  = workCompletionSource;
    ExecutionToken = token;
    WorkDelegate   = work;
    WorkInput      = input ?? WorkInput.Empty;
    Dispatcher     = token.Dispatcher;
    Delay          = TimeSpan.FromMilliseconds(delayMilliseconds);
    CreatedTime    = DateTime.Now;
    if (string.IsNullOrWhiteSpace(Title))
    {
      Title = token.OperationName;
    }
  }

  public Task Run()
  {
    var needsStart = false;
    // The lock makes concurrent Run calls start the work only once; later calls just return the
    // same Task.
    using (var lk = TimedLocker.Lock(SyncLock, true))
    {
      if (!HasStarted)
      {
        HasStarted = true;
        needsStart = true;
        StartedTime = DateTime.Now;
      }
    }
    if (needsStart)
    {
      // RunInternal is not awaited here; callers observe the outcome through Task, which the
      // completion hooks resolve.
      RunInternal().HandleFaulted(LogAspect.Tasks_BackgroundOperation);
    }

    return Task;
  }

  private async Task RunInternal()
  {
    try
    {
      // Cancellation is checked before and after the delay, so a token cancelled during the wait
      // ends the work as cancelled instead of running it.
      CancellationToken.ThrowIfCancellationRequested();
      if (Delay > TimeSpan.Zero)
      {
        await Task.Delay(Delay, CancellationToken);
        CancellationToken.ThrowIfCancellationRequested();
      }
      await InvokeWork(WorkDelegate, WorkInput);
    }
    catch (OperationCanceledException)
    {
      SetWorkCancelled();
      FinishedTime = DateTime.Now;
    }
    catch (Exception ex)
    {
      Guard.Break();
      FinishedTime = DateTime.Now;
      SetWorkException(ex);
    }
  }

  public override string ToString()
  {
    return this.ToDiagnostic(ExecutionToken);
  }

  /// <summary>
  /// Differs from Cancel only in skipping base.Cancel when CanCancel is false. Both then cancel the
  /// execution token and raise progress and IsCancellationRequested notices.
  /// </summary>
  public void TryCancel()
  {
    if (CanCancel)
    {
      base.Cancel();
    }
    ExecutionToken.TryCancel(false);
    OnProgress();
    OnPropertyChanged(nameof(IsCancellationRequested));
  }
  public override void Cancel()
  {
    base.Cancel();
    ExecutionToken.TryCancel(false);
    OnProgress();
    OnPropertyChanged(nameof(IsCancellationRequested));
  }

  protected void OnWorkBegin()
  {
    CancellationToken.ThrowIfCancellationRequested();
    // HasStarted may already be true from Run; its setter ignores unchanged values, so no
    // duplicate notices are raised.
    HasStarted = true; IsRunning = true;
    ExecutionToken.RegisterWork(this);
  }
  /// <summary>
  /// Each completion path calls this before resolving the task, so FinishedTime and unregistration
  /// are in place when awaiters resume.
  /// </summary>
  protected void OnWorkEnd()
  {
    FinishedTime = DateTime.Now;
    ExecutionToken.UnregisterWork(this);
    IsRunning = false;
  }

  protected virtual void OnWorkCancelled()
  {
    OnWorkEnd();
    SetWorkCancelled();
  }
  protected virtual void OnWorkException(Exception ex)
  {
    OnWorkEnd();
    SetWorkException(ex);
  }
  protected virtual void OnWorkComplete(WorkOutput output)
  {
    OnWorkEnd();
    _workCompletionSource.TrySetResult();
  }

  protected virtual bool SetWorkCancelled(CancellationToken token = default)
  {
    return _workCompletionSource?.TrySetCanceled(token) ?? false;
  }
  protected virtual bool SetWorkException(Exception ex)
  {
    return _workCompletionSource?.TrySetException(ex) ?? false;
  }
  protected virtual Task GetWorkTask()
  {
    return _workCompletionSource?.Task ?? Task.CompletedTask;
  }

  private async Task InvokeWork(WorkDelegate del, WorkInput input)
  {
    // The whole attempt loop runs inside one dispatcher call, so retries go through the same
    // dispatcher as the first try.
    await Dispatcher.InvokeAsync(async () =>
    {
      var retryCount = 0;
      try
      {
        OnWorkBegin();
        bool retry;
        do
        {
          var start = Environment.CurrentManagedThreadId;
          var task  = Dispatcher is TaskDispatcher;
          retry = false;
          try
          {
            var res = await del.Invoke(input, this);
            OnWorkComplete(res);
            var after = Environment.CurrentManagedThreadId;
            if (!task && after != start) { Log.DebugOut($"Work moved threads: {start} -> {after}"); }
          }
          catch (OperationCanceledException)
          {
            OnWorkCancelled();
          }
          catch (Exception ex)
          {
            var after = Environment.CurrentManagedThreadId;
            if (!task && after != start) { Log.DebugOut($"Work moved threads: {start} -> {after}"); }
            // Errored handlers ask for a retry by setting Retry and may set RetryDelay; RetryCount
            // tells them how many attempts already failed. Example: if the first two failures are
            // retried, the handler sees counts 0 and 1, and a third failure arrives with 2. With
            // no handler, or Retry left false, the error faults the task.
            var errored = Errored;
            if (errored != null)
            {
              var e = new WorkErrorEventArgs(ex, true, retryCount);
              errored(this, e);
              retry = e.Retry;
              if (retry)
              {
                Log.DebugOut($"Work will retry after {e.RetryDelay.TotalMilliseconds:N0} ms.");
                retryCount++;
                await Task.Delay(e.RetryDelay);
              }
            }
            if (!retry)
            {
              OnWorkException(ex);
            }
          }
        }
        while (retry);
      }
      catch (Exception ex)
      {
        // Catches failures outside the retry loop, such as OnWorkBegin throwing for a token that
        // is already cancelled, and reports them through OnWorkException.
        OnWorkException(ex);
      }
    }, CancellationToken);
  }


  protected WorkDelegate WorkDelegate { get; }
  protected WorkInput WorkInput { get; }
  protected WorkOutput WorkOutput { get; private set; }
  protected ExecutionToken ExecutionToken { get; }

  public bool         HasStarted { get => _hasStarted; private set { if (_hasStarted != value) { _hasStarted = value; OnProgress(); OnPropertyChanged(nameof(HasStarted)); } } }
  public bool         IsRunning  { get => _isRunning;  private set { if (_isRunning  != value) { _isRunning  = value; OnProgress(); OnPropertyChanged(nameof(IsRunning )); } } }
  public IExecutionTokenSource ExecutionTokenSource => ExecutionToken.Source;
  public long         TokenId              => ExecutionToken.TokenId;
  public bool         IsActiveCaseRequired => ExecutionToken.IsActiveCaseRequired;
  public string       OperationName        => ExecutionToken.OperationName;
  public IDispatcher  Dispatcher           { get; }
  /// <summary>
  /// Goes through the virtual GetWorkTask so that subclasses with their own completion source
  /// expose their task here.
  /// </summary>
  public virtual Task Task                 => GetWorkTask();
  public bool         IsActive             => Task.IsActive();
  public DateTime     CreatedTime          { get; private set; }
  public DateTime?    StartedTime          { get; private set; }
  public DateTime?    FinishedTime         { get; private set; }
  /// <summary>
  /// Picks the latest stage reached: finished if set, else started, else created.
  /// </summary>
  public DateTime     SortTime             => FinishedTime ?? StartedTime ?? CreatedTime;
  public TimeSpan     Delay                { get; }
}
