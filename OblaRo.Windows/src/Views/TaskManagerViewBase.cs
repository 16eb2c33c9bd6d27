using OblaRo.ViewModels;


namespace OblaRo.Windows.Views {


  /// <summary>
  /// The base class for TaskManagerView.
  /// </summary>
  public abstract class TaskManagerViewBase : DialogViewBase<ITaskManagerViewModel> {
    /// <summary>
    /// Exists only to fix the view model type to ITaskManagerViewModel.
    /// </summary>
    protected TaskManagerViewBase() : base() {
    }
  }


}
