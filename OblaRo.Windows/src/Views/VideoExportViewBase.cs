using OblaRo.ViewModels;

using System.Windows.Controls;


namespace OblaRo.Windows.Views {
  /// <summary>
  /// The base class for VideoExportView.
  /// </summary>
  public abstract class VideoExportViewBase : DialogViewBase<IVideoExportViewModel> {
    /// <summary>
    /// Adds nothing beyond typing the dialog to IVideoExportViewModel.
    /// </summary>
    protected VideoExportViewBase() : base() {
    }
  }


}
