/*
 * Code-behind for the media optimization dialog, typed to IOptimizeMediaViewModel by
 * OptimizeMediaViewBase; it only loads its XAML.
 */
using System.Diagnostics.CodeAnalysis;
using OblaRo.ViewModels;
using System.Windows;
using OblaRo.Windows.Framework;
using System.Windows.Controls;

namespace OblaRo.Windows.Views {
  /// <summary>
  /// Interaction logic for OptimizeMediaView.xaml
  /// </summary>
  [OblaRo.ServiceRegistration(OblaRo.ServiceInstanceScope.None)]
  public partial class OptimizeMediaView : OptimizeMediaViewBase {

    public OptimizeMediaView() {
      // Creates the controls declared in OptimizeMediaView.xaml.
      this.InitializeComponent();
    }

  }


}
