/*
 * Toolbar button deriving from IconButton whose constructor just loads its XAML layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace OblaRo.Views.MediaTrees {
  /// <summary>
  /// Interaction logic for MediaTabToolbarButton.xaml
  /// </summary>
  public partial class MediaTabToolbarButton: OblaRo.Controls.IconButton {

    public MediaTabToolbarButton() {

      this.InitializeComponent();
    }

  }
}
