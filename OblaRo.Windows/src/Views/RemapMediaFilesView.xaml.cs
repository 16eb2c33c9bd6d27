/*
 * Code-behind for the dialog that remaps media files; RemapMediaFilesViewBase sets its view model
 * type to IRemapMediaFilesViewModel.
 */
using System.Diagnostics.CodeAnalysis;
using OblaRo.ViewModels;

using System.Windows;
using OblaRo.Windows.Framework;
using System.Windows.Controls;

namespace OblaRo.Windows.Views {
  /// <summary>
  /// Interaction logic for RemapMediaFilesView.xaml
  /// </summary>
  [OblaRo.ServiceRegistration(OblaRo.ServiceInstanceScope.None)]
  public partial class RemapMediaFilesView : RemapMediaFilesViewBase {

    public RemapMediaFilesView() {
      // Loads the XAML content; without this call none of the declared controls exist.
      this.InitializeComponent();
    }

  }


}
