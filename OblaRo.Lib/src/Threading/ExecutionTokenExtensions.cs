/*
 * Offers two families of token extensions. CreateWork builds a Work object and returns it
 * unstarted, while Run builds the same object and returns the Task from its Run call. Every
 * overload passes the hint, delay and status through unchanged, with defaults of None, 0 and null.
 * The overloads differ only in the delegate shape: with or without an input, which travels
 * separately through WorkInput.Create; synchronous or Task-returning; with or without an output;
 * and, for case-scoped tokens, with the case context.
 */
using System;
using System.Threading.Tasks;
using OblaRo.Services;

namespace OblaRo.Threading;

/// <summary>
/// Runs work under an execution token: the delegate is wrapped by <see cref="WorkDelegate.Create(Action{IExecutionStatus})"/>
/// and its kin, started as <see cref="Work"/> on the token's dispatcher, and registered with the token
/// (and its source's work list) while it runs. The task ends with the work's result, cancellation or error.
/// </summary>
public static class ExecutionTokenExtensions
{
    /// <summary>
    /// The work for the delegate under this token, not yet started, for a caller that starts it
    /// itself (<see cref="Work.Run"/>) or hands it to a queue.
    /// </summary>
    public static Work CreateWork(this ExecutionToken token, Action<IExecutionStatus> action, ExecutionHint hint = ExecutionHint.None, int delayMilliseconds = 0, IExecutionStatus? status = null)
        => new(token, WorkDelegate.Create(action), hint, delayMilliseconds, status);

    /// <summary>
    /// An async lambda without a result binds here instead of to the Action overload, because C#
    /// prefers the delegate with a return type. Its Task is then handed to WorkDelegate.Create
    /// rather than becoming an async void call.
    /// </summary>
    public static Work CreateWork(this ExecutionToken token, Func<IExecutionStatus, Task> action, ExecutionHint hint = ExecutionHint.None, int delayMilliseconds = 0, IExecutionStatus? status = null)
        => new(token, WorkDelegate.Create(action), hint, delayMilliseconds, status);

    public static Work<TOutput> CreateWork<TOutput>(this ExecutionToken token, Func<IExecutionStatus, TOutput> func, ExecutionHint hint = ExecutionHint.None, int delayMilliseconds = 0, IExecutionStatus? status = null)
        => new(token, WorkDelegate.Create(func), hint, delayMilliseconds, status);

    /// <summary>
    /// The work starts at once, and the caller gets back the Task that Work.Run returns.
    /// </summary>
    public static Task Run(this ExecutionToken token, Action<IExecutionStatus> action, ExecutionHint hint = ExecutionHint.None, int delayMilliseconds = 0, IExecutionStatus? status = null)
        => new Work(token, WorkDelegate.Create(action), hint, delayMilliseconds, status).Run();

    /// <summary>
    /// The same binding rule as the Task-returning CreateWork applies: async lambdas without a
    /// result land here.
    /// </summary>
    public static Task Run(this ExecutionToken token, Func<IExecutionStatus, Task> action, ExecutionHint hint = ExecutionHint.None, int delayMilliseconds = 0, IExecutionStatus? status = null)
        => new Work(token, WorkDelegate.Create(action), hint, delayMilliseconds, status).Run();

    /// <summary>
    /// A lambda returning Task&lt;int&gt; fits both this overload, with TOutput = Task&lt;int&gt;,
    /// and the next one, with TOutput = int. C# picks the more specific next one, so the caller
    /// gets Task&lt;int&gt; rather than Task&lt;Task&lt;int&gt;&gt;.
    /// </summary>
    public static Task<TOutput> Run<TOutput>(this ExecutionToken token, Func<IExecutionStatus, TOutput> func, ExecutionHint hint = ExecutionHint.None, int delayMilliseconds = 0, IExecutionStatus? status = null)
        => new Work<TOutput>(token, WorkDelegate.Create(func), hint, delayMilliseconds, status).Run();

    public static Task<TOutput> Run<TOutput>(this ExecutionToken token, Func<IExecutionStatus, Task<TOutput>> func, ExecutionHint hint = ExecutionHint.None, int delayMilliseconds = 0, IExecutionStatus? status = null)
        => new Work<TOutput>(token, WorkDelegate.Create(func), hint, delayMilliseconds, status).Run();

    /// <summary>
    /// The input is wrapped by WorkInput.Create and kept apart from the delegate, whose first
    /// parameter receives it.
    /// </summary>
    public static Task Run<TInput>(this ExecutionToken token, TInput input, Action<TInput, IExecutionStatus> action, ExecutionHint hint = ExecutionHint.None, int delayMilliseconds = 0, IExecutionStatus? status = null)
        => new Work(token, WorkInput.Create(input), WorkDelegate.Create(action), hint, delayMilliseconds, status).Run();

    public static Task Run<TInput>(this ExecutionToken token, TInput input, Func<TInput, IExecutionStatus, Task> action, ExecutionHint hint = ExecutionHint.None, int delayMilliseconds = 0, IExecutionStatus? status = null)
        => new Work(token, WorkInput.Create(input), WorkDelegate.Create(action), hint, delayMilliseconds, status).Run();

    public static Task<TOutput> Run<TInput, TOutput>(this ExecutionToken token, TInput input, Func<TInput, IExecutionStatus, TOutput> func, ExecutionHint hint = ExecutionHint.None, int delayMilliseconds = 0, IExecutionStatus? status = null)
        => new Work<TOutput>(token, WorkInput.Create(input), WorkDelegate.Create(func), hint, delayMilliseconds, status).Run();

    public static Task<TOutput> Run<TInput, TOutput>(this ExecutionToken token, TInput input, Func<TInput, IExecutionStatus, Task<TOutput>> func, ExecutionHint hint = ExecutionHint.None, int delayMilliseconds = 0, IExecutionStatus? status = null)
        => new Work<TOutput>(token, WorkInput.Create(input), WorkDelegate.Create(func), hint, delayMilliseconds, status).Run();

    /// <summary>
    /// Case-scoped work gets the token's case context beside its input.
    /// </summary>
    public static Task<TOutput> Run<TInput, TOutput>(this CaseScopedExecutionToken token, TInput input, Func<TInput, ICaseContext, IExecutionStatus, Task<TOutput>> func, ExecutionHint hint = ExecutionHint.None, int delayMilliseconds = 0, IExecutionStatus? status = null)
        => new Work<TOutput>(token, WorkInput.Create(input), WorkDelegate.Create(func, token.CaseContext), hint, delayMilliseconds, status).Run();

    /// <summary>
    /// As in the overload above, token.CaseContext is read when Run is called, as an argument to
    /// WorkDelegate.Create, not when the work later executes.
    /// </summary>
    public static Task<TOutput> Run<TOutput>(this CaseScopedExecutionToken token, Func<ICaseContext, IExecutionStatus, Task<TOutput>> func, ExecutionHint hint = ExecutionHint.None, int delayMilliseconds = 0, IExecutionStatus? status = null)
        => new Work<TOutput>(token, WorkDelegate.Create(func, token.CaseContext), hint, delayMilliseconds, status).Run();
}
