/*
 * Tab item view bound to an INotebooksTabViewModel, registered as a service; its constructor loads
 * the XAML layout.
 */
using System.Windows;
using System.Windows.Controls;
using OblaRo.ViewModels;
using OblaRo.ViewModels.MediaTrees;
using OblaRo.Windows.Views;

namespace OblaRo.Views.MediaTrees {

  [ServiceRegistration]
  public partial class NotebooksTabView: TabItemViewBase<INotebooksTabViewModel> {

    public NotebooksTabView(): base() {

      this.InitializeComponent();
    }
  }
}
