using OblaRo.ViewModels;

using System.Windows.Controls;


namespace OblaRo.Windows.Views {
  /// <summary>
  /// The base class for EditColorView.
  /// </summary>
  public abstract class EditColorViewBase : DialogViewBase<IEditColorViewModel> {
    /// <summary>
    /// Adds nothing; the type argument ties the dialog to IEditColorViewModel.
    /// </summary>
    protected EditColorViewBase() : base() {
    }
  }


}
