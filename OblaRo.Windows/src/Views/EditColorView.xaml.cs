/*
 * Code-behind for the color editing dialog, whose view model type IEditColorViewModel is set by
 * EditColorViewBase.
 */
using System.Diagnostics.CodeAnalysis;
using OblaRo.ViewModels;

using System.Windows;
using OblaRo.Windows.Framework;
using System.Windows.Controls;

namespace OblaRo.Windows.Views {
  /// <summary>
  /// Interaction logic for EditColorView.xaml
  /// </summary>
  [OblaRo.ServiceRegistration(OblaRo.ServiceInstanceScope.None)]
  public partial class EditColorView : EditColorViewBase {

    public EditColorView() {
      // Creates the elements declared in the XAML, so any code that uses them must come after this
      // call.
      this.InitializeComponent();
    }

  }


}
