using OblaRo.ViewModels;

using System.Windows.Controls;


namespace OblaRo.Windows.Views {
  /// <summary>
  /// The base class for RemapMediaFilesView.
  /// </summary>
  public abstract class RemapMediaFilesViewBase : DialogViewBase<IRemapMediaFilesViewModel> {
    /// <summary>
    /// Abstract and stateless; it binds the dialog to IRemapMediaFilesViewModel.
    /// </summary>
    protected RemapMediaFilesViewBase() : base() {
    }
  }


}
