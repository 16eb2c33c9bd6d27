/*
 * Tab item view bound to an ITranscriptsTabViewModel and registered as a service; its constructor
 * loads the XAML layout and adds nothing else.
 */
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using OblaRo.ViewModels;
using OblaRo.ViewModels.MediaTrees;

namespace OblaRo.Views.MediaTrees {
  [ServiceRegistration]
  public partial class TranscriptsTabView: TabItemViewBase<ITranscriptsTabViewModel> {

    public TranscriptsTabView(): base() {

      this.InitializeComponent();
    }
  }
}
