using OblaRo.ViewModels;


namespace OblaRo.Windows.Views {


  /// <summary>
  /// The base class for AppUpdateView.
  /// </summary>
  public abstract class AppUpdateViewBase : DialogViewBase<IAppUpdateViewModel> {
    /// <summary>
    /// Adds no state; the type argument binds the dialog to IAppUpdateViewModel.
    /// </summary>
    protected AppUpdateViewBase() : base() {
    }
  }


}
