/*
 * Code-behind for a designations sidebar that is registered as a service and docked on the left,
 * asking for a 200-wide pane.
 */
using OblaRo.ViewModels.MediaTrees;
using OblaRo.Views;
using System.Windows;
using System.Windows.Controls;

namespace OblaRo.Windows.Views.MediaTrees
{
    [ServiceRegistration]
    [DockablePresentation(Position = DockPosition.DockedLeft, DesiredPaneWidth = 200.0f)]
    public partial class DesignationsSidebarView : DockableViewBase<IDesignationsSidebarViewModel>
    {
        public DesignationsSidebarView()
        {
            // Loads the XAML-defined content, so named elements exist only after this call.
            InitializeComponent();
        }
    }
}
