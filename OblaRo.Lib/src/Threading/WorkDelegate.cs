/*
 * Defines the payloads that pass through work: typed input and output wrappers with shared Empty
 * instances, and the event arguments Work raises when a delegate throws.
 */
using System;
using System.Threading.Tasks;
using OblaRo.Services;

namespace OblaRo.Threading;
// ==============================================================

public class WorkErrorEventArgs: EventArgs
{
  public WorkErrorEventArgs(Exception ex, bool canRetry, int retryCount, int retryMs = 0)
  {
    Error      = ex;
    CanRetry   = canRetry;
    RetryCount = retryCount;
    RetryDelay = TimeSpan.FromMilliseconds(retryMs);
  }

  public bool       CanRetry    { get; }
  public int        RetryCount  { get; }
  public Exception  Error       { get; }
  /// <summary>
  /// Handlers set Retry and RetryDelay, and Work reads both after the event; a delay left at the
  /// default 0 ms retries at once.
  /// </summary>
  public bool       Retry       { get; set; }
  public TimeSpan   RetryDelay  { get; set; }
}

public class WorkOutput<T>: WorkOutput
{
  public WorkOutput(T value)
  {
    Value = value;
  }

  public T Value { get; }
}
public class WorkOutput
{
  /// <summary>
  /// Shared by every action-style delegate. It carries no value, so Work&lt;TOutput&gt; cannot take
  /// a result from it.
  /// </summary>
  public static WorkOutput                  Empty                              { get; } = new();
  public static Task<WorkOutput>            CreateTask()                       => Task.FromResult(Empty);
  public static Task<WorkOutput<TValue>>    CreateTask<TValue>(TValue result)  => Task.FromResult(Create(result));
  public static WorkOutput<TValue>          Create<TValue>(TValue result)      => new(result);
}

public class WorkInput<T>: WorkInput
{
  public WorkInput(T value)
  {
    Value = value;
  }

  public T Value { get; }
}
public abstract class WorkInput
{
  /// <summary>
  /// Empty is an instance of a private subclass, not of WorkInput&lt;T&gt;, so the input guard of
  /// the typed delegates rejects it.
  /// </summary>
  public static WorkInput                   Empty                              { get; } = new EmptyWorkInput();
  public static WorkInput<T>                Create<T>(T value)                 => new(value);

  protected WorkInput() { }

  private class EmptyWorkInput: WorkInput
  { }
}
