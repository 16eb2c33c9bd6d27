namespace OblaRo.ViewModels.Diagnostics;

/// <summary>
/// A pane listing the background tasks.
/// </summary>
public interface ITasksViewModel : IDockableViewModel
{
    /// <summary>
    /// Reads the list of tasks again from the work queue.
    /// </summary>
    void Refresh();
}
