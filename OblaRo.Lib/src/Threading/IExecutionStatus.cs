/*
 * Observable progress and outcome of a piece of work: title, message, percent complete, collected
 * exceptions and results, a cancellation token and execution hints. Changes are announced through
 * INotifyPropertyChanged and a separate Progress event. Exceptions and Results are lists, and
 * Exception and Result are single values beside them.
 */
using System.ComponentModel;
using OblaRo.Collections;

namespace OblaRo.Threading;

public interface IExecutionStatus : INotifyPropertyChanged
{
    event EventHandler? Progress;

    string? Title { get; set; }
    string? Message { get; set; }
    float PercentComplete { get; set; }
    bool HasErrors { get; }
    bool HasProgress { get; }
    bool HasResults { get; }
    bool AreExceptionsHandled { get; set; }
    IIndexedList<Exception> Exceptions { get; }
    Exception? Exception { get; }
    IIndexedList<WorkResult> Results { get; }
    WorkResult Result { get; }
    CancellationToken CancellationToken { get; }
    ExecutionHint ExecutionHint { get; }
}
