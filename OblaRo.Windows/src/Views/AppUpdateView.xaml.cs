/*
 * Code-behind for the app update dialog, a DialogViewBase typed to IAppUpdateViewModel through
 * AppUpdateViewBase.
 */
using System.Diagnostics.CodeAnalysis;
using OblaRo.ViewModels;

using System.Windows;
using OblaRo.Windows.Framework;
using System.Windows.Controls;

namespace OblaRo.Windows.Views {
  /// <summary>
  /// Interaction logic for AppUpdateView.xaml
  /// </summary>
  [OblaRo.ServiceRegistration(OblaRo.ServiceInstanceScope.None)]
  public partial class AppUpdateView : AppUpdateViewBase {

    public AppUpdateView() {
      // Builds the content declared in the XAML; without this call the dialog stays empty.
      this.InitializeComponent();
    }

  }


}
