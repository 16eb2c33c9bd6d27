using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using MvvmCross;
using OblaRo.ViewModels.MediaTrees;
using OblaRo.Windows.Views;

namespace OblaRo.Views.MediaTrees {
  [ServiceRegistration]
  public partial class MediaTreeContextualMenuView: ContextualMenuViewBase<IMediaTreeContextualMenuViewModel> {

    /// <summary>
    /// Right-click menu for tree items, bound to IMediaTreeContextualMenuViewModel.
    /// </summary>
    public MediaTreeContextualMenuView(): base() {

      this.InitializeComponent();
    }
  }
}
