using OblaRo.Collections;

namespace OblaRo.Drawing.Effects;

/// <summary>
/// Defines the event arguments for a transition event.
/// </summary>
/// <remarks>
/// Creates new event arguments.
/// </remarks>
public class TransitionEventArgs(Transition transition, CanvasDrawing from, CanvasDrawing to, CancellationToken token)
    : EventArgs
{
    /// <summary>
    /// Subscribers add tasks while handling the event; whoever raised it awaits all of them before
    /// treating the transition as done.
    /// </summary>
    readonly IndexedList<Task> _transitionTasks = new();

    /// <summary>
    /// Adds a transition task to await before completion.
    /// </summary>
    /// <param name="task">The task.</param>
    public void AddTransitionTask(Task task) => _transitionTasks.Add(task);

    /// <summary>
    /// Gets the cancellation token. If signalled the transition event should stop processing immediately (and informing
    /// anyone subscribed to the event chain that they should as well).
    /// </summary>
    public CancellationToken CancellationToken { get; } = token;

    /// <summary>
    /// Gets all the awaitable tasks that must be completed before the transition is considered done.
    /// </summary>
    public IReadOnlyArray<Task> TransitionTasks => _transitionTasks.ReadOnly;

    /// <summary>
    /// Gets the transition.
    /// </summary>
    public Transition Transition { get; } = transition;

    /// <summary>
    /// Gets the visual that is being transition from.
    /// </summary>
    public CanvasDrawing From { get; } = from;

    /// <summary>
    /// Gets the visual that is being transitioned to.
    /// </summary>
    public CanvasDrawing To { get; } = to;
}
