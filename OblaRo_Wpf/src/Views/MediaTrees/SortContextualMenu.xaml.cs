/*
 * Context menu registered as a service; its constructor loads the XAML definition.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows.Controls;
using OblaRo.ViewModels.MediaTrees;

namespace OblaRo.Views.MediaTrees {
  [ServiceRegistration]
  public partial class SortContextualMenu: ContextMenu {

    public SortContextualMenu(): base() {

      this.InitializeComponent();
    }
  }
}
