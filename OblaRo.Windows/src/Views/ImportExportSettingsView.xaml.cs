/*
 * Code-behind for the settings import and export dialog; ImportExportSettingsViewBase binds it to
 * IImportExportSettingsViewModel, and this class only loads its XAML.
 */
using System.Diagnostics.CodeAnalysis;
using OblaRo.ViewModels;

using System.Windows;
using OblaRo.Windows.Framework;
using System.Windows.Controls;

namespace OblaRo.Windows.Views {
  /// <summary>
  /// Interaction logic for ImportExportSettingsView.xaml
  /// </summary>
  [OblaRo.ServiceRegistration(OblaRo.ServiceInstanceScope.None)]
  public partial class ImportExportSettingsView : ImportExportSettingsViewBase {

    public ImportExportSettingsView() {
      // Builds the tree of elements defined in the markup.
      this.InitializeComponent();
    }

  }


}
