/*
 * Code-behind for the batch edit dialog; BatchEditViewBase and DialogViewBase set its view model
 * type to IBatchEditViewModel.
 */
using System.Diagnostics.CodeAnalysis;
using OblaRo.ViewModels;
using System.Windows;
using OblaRo.Windows.Framework;
using System.Windows.Controls;
using System.Printing;
using SkiaSharp;

namespace OblaRo.Windows.Views {
  /// <summary>
  /// Interaction logic for BatchEditView.xaml
  /// </summary>
  [OblaRo.ServiceRegistration(OblaRo.ServiceInstanceScope.None)]
  public partial class BatchEditView : BatchEditViewBase {

    public BatchEditView() {
      // Loads the markup from BatchEditView.xaml and creates its named elements.
      this.InitializeComponent();
    }

  }


}
