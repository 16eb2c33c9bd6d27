namespace OblaRo.Threading;

/// <summary>
/// Executes work in a dispatcher context.
/// </summary>
public interface IWork : IExecutionStatus
{
    /// <summary>
    /// Work also carries its own status, dispatcher, running state and Task, and errors are raised
    /// through Errored.
    /// </summary>
    event EventHandler<WorkErrorEventArgs>? Errored;

    /// <summary>
    /// Run the work.
    /// </summary>
    Task Run();

    /// <summary>
    /// If the work is running, request cancellation.
    /// </summary>
    void TryCancel();

    IDispatcher Dispatcher { get; }
    bool IsRunning { get; }
    bool IsCancellationRequested { get; }
    bool IsActiveCaseRequired { get; }
    /// <summary>
    /// Time value exposed for ordering work items.
    /// </summary>
    DateTime SortTime { get; }
    IExecutionTokenSource ExecutionTokenSource { get; }
    Task Task { get; }
}
