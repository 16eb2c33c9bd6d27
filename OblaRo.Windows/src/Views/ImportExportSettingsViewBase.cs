using OblaRo.ViewModels;


namespace OblaRo.Windows.Views {


  /// <summary>
  /// The base class for ImportExportSettingsView.
  /// </summary>
  public abstract class ImportExportSettingsViewBase : DialogViewBase<IImportExportSettingsViewModel> {
    /// <summary>
    /// Adds nothing beyond typing the dialog to IImportExportSettingsViewModel.
    /// </summary>
    protected ImportExportSettingsViewBase() : base() {
    }
  }


}
