/*
 * Dockable sidebar view bound to an ITimelineScriptsSidebarViewModel, registered as a service and
 * docked left with a desired pane width of 200.
 */
using System.Windows;
using System.Windows.Controls;
using OblaRo.ViewModels;
using OblaRo.ViewModels.MediaTrees;
using OblaRo.Windows.Views;

namespace OblaRo.Views.MediaTrees {

  [ServiceRegistration]
  [DockablePresentation(Position = DockPosition.DockedLeft, DesiredPaneWidth = 200)]
  public partial class TimelineScriptsSidebarView: DockableViewBase<ITimelineScriptsSidebarViewModel> {

    public TimelineScriptsSidebarView(): base() {

      this.InitializeComponent();
    }
  }
}
