using OblaRo.ViewModels;

using System.Windows.Controls;


namespace OblaRo.Windows.Views {
  /// <summary>
  /// The base class for ImageExportView.
  /// </summary>
  public abstract class ImageExportViewBase : DialogViewBase<IImageExportViewModel> {
    /// <summary>
    /// Abstract and stateless; it types the dialog to IImageExportViewModel.
    /// </summary>
    protected ImageExportViewBase() : base() {
    }
  }


}
