/*
 * Runs work on a dispatcher: six overloads cover void and valued results and direct or
 * task-returning calls, all with a cancellation token defaulting to none. IsSynchronized is a
 * status flag.
 */
namespace OblaRo.Threading;

public interface IDispatcher
{
    void Invoke(Action action, CancellationToken token = default);
    T Invoke<T>(Func<T> func, CancellationToken token = default);
    Task InvokeAsync(Action action, CancellationToken token = default);
    Task InvokeAsync(Func<Task> asyncAction, CancellationToken token = default);
    Task<T> InvokeAsync<T>(Func<T> func, CancellationToken token = default);
    Task<T> InvokeAsync<T>(Func<Task<T>> asyncFunc, CancellationToken token = default);

    bool IsSynchronized { get; }
}
