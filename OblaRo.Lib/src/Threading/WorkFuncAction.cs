/*
 * Adapts plain actions and functions, with or without a typed input, and either synchronous or
 * task-returning, to the shape Work calls. That shape is an Invoke taking a WorkInput and an
 * IExecutionStatus and returning Task<WorkOutput>. Actions report WorkOutput.Empty, and functions
 * wrap their value with WorkOutput.Create, which Work<TOutput> later unwraps. Each class also
 * offers a direct Invoke that calls the wrapped delegate without the wrappers.
 */
using System;
using System.Threading.Tasks;
using OblaRo.Services;

namespace OblaRo.Threading;
// ===============================================================

#region Non-generic
public class WorkAction: WorkDelegate
{
  private readonly Action<IExecutionStatus> _action;
  public WorkAction(Action<IExecutionStatus> action)
  {
    _action = action;
  }
  /// <summary>
  /// Runs the action synchronously before returning, so an exception is thrown from Invoke itself
  /// instead of being carried in the task; Work's await inside its try catches both forms alike.
  /// </summary>
  public override Task<WorkOutput> Invoke(WorkInput input, IExecutionStatus status)
  {
    _action(status);
    return WorkOutput.CreateTask();
  }
  public void Invoke(IExecutionStatus status)
  {
    _action(status);
  }
}
public class WorkActionAsync: WorkDelegate
{
  private readonly Func<IExecutionStatus, Task> _asyncAction;
  public WorkActionAsync(Func<IExecutionStatus, Task> asyncAction)
  {
    _asyncAction = asyncAction;
  }
  public override async Task<WorkOutput> Invoke(WorkInput input, IExecutionStatus status)
  {
    await _asyncAction(status);
    return WorkOutput.Empty;
  }
  public Task Invoke(IExecutionStatus status)
  {
    return _asyncAction(status);
  }
}

public class WorkFunc<TOutput>: WorkDelegate
{
  private readonly Func<IExecutionStatus,TOutput> _func;
  public WorkFunc(Func<IExecutionStatus,TOutput> func)
  {
    _func = func;
  }
  /// <summary>
  /// _func runs inside this async method, so its result or exception ends up in the returned task.
  /// </summary>
  public override async Task<WorkOutput> Invoke(WorkInput input, IExecutionStatus status)
  {
    return await WorkOutput.CreateTask(_func(status));
  }
  public TOutput Invoke(IExecutionStatus status)
  {
    return _func(status);
  }
}
public class WorkFuncAsync<TOutput>: WorkDelegate
{
  private readonly Func<IExecutionStatus,Task<TOutput>> _func;
  public WorkFuncAsync(Func<IExecutionStatus,Task<TOutput>> func)
  {
    _func = func;
  }
  public override async Task<WorkOutput> Invoke(WorkInput input, IExecutionStatus status)
  {
    return WorkOutput.Create(await _func(status));
  }
  public Task<TOutput> Invoke(IExecutionStatus status)
  {
    return _func(status);
  }
}
#endregion

#region Generic
public class WorkAction<TInput>: WorkDelegate
{
  private readonly Action<TInput,IExecutionStatus> _action;
  public WorkAction(Action<TInput,IExecutionStatus> action)
  {
    _action = action;
  }
  /// <summary>
  /// Input that arrives as another WorkInput type, or as WorkInput.Empty, fails the guard before
  /// the action runs.
  /// </summary>
  public override Task<WorkOutput> Invoke(WorkInput input, IExecutionStatus status)
  {
    var t = input as WorkInput<TInput>;
    Guard.IsNotNull(t);
    _action(t.Value, status);
    return WorkOutput.CreateTask();
  }
  public void Invoke(TInput input, IExecutionStatus status)
  {
    _action(input, status);
  }
}
public class WorkActionAsync<TInput>: WorkDelegate
{
  private readonly Func<TInput,IExecutionStatus,Task> _asyncAction;
  public WorkActionAsync(Func<TInput,IExecutionStatus,Task> asyncAction)
  {
    _asyncAction = asyncAction;
  }
  public override async Task<WorkOutput> Invoke(WorkInput input, IExecutionStatus status)
  {
    var t = input as WorkInput<TInput>;
    Guard.IsNotNull(t);
    await _asyncAction(t.Value, status);
    return WorkOutput.Empty;
  }
  public Task Invoke(TInput input, IExecutionStatus status)
  {
    return _asyncAction(input, status);
  }
}

public class WorkFunc<TInput,TOutput>: WorkDelegate
{
  private readonly Func<TInput,IExecutionStatus,TOutput> _func;
  public WorkFunc(Func<TInput,IExecutionStatus,TOutput> func)
  {
    _func = func;
  }
  /// <summary>
  /// Example: an input from WorkInput.Create(42) given to a WorkFunc&lt;int,string&gt; is unwrapped
  /// to 42 and passed with the status, and the returned string is wrapped as
  /// WorkOutput&lt;string&gt;.
  /// </summary>
  public override async Task<WorkOutput> Invoke(WorkInput input, IExecutionStatus status)
  {
    var t = input as WorkInput<TInput>;
    Guard.IsNotNull(t);
    return await WorkOutput.CreateTask(_func(t.Value, status));
  }
  public TOutput Invoke(TInput input, IExecutionStatus status)
  {
    return _func(input, status);
  }
}
public class WorkFuncAsync<TInput,TOutput>: WorkDelegate
{
  private readonly Func<TInput,IExecutionStatus,Task<TOutput>> _func;
  public WorkFuncAsync(Func<TInput,IExecutionStatus,Task<TOutput>> func)
  {
    _func = func;
  }
  public override async Task<WorkOutput> Invoke(WorkInput input, IExecutionStatus status)
  {
    // Awaits the function's task before wrapping, so a faulted or cancelled task reaches Work as
    // an exception instead of a WorkOutput.
    var t = input as WorkInput<TInput>;
    Guard.IsNotNull(t);
    return WorkOutput.Create(await _func(t.Value, status));
  }
  public Task<TOutput> Invoke(TInput input, IExecutionStatus status)
  {
    return _func(input, status);
  }
}
#endregion
