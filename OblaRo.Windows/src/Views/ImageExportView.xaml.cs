/*
 * Code-behind for the image export dialog; it only loads its XAML and is typed to
 * IImageExportViewModel through ImageExportViewBase.
 */
using System.Diagnostics.CodeAnalysis;
using OblaRo.ViewModels;

using System.Windows;
using OblaRo.Windows.Framework;
using System.Windows.Controls;

namespace OblaRo.Windows.Views {
  /// <summary>
  /// Interaction logic for ImageExportView.xaml
  /// </summary>
  [OblaRo.ServiceRegistration(OblaRo.ServiceInstanceScope.None)]
  public partial class ImageExportView : ImageExportViewBase {

    public ImageExportView() {
      // Loads ImageExportView.xaml.
      this.InitializeComponent();
    }

  }


}
