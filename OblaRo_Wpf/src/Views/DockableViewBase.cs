/*
 * Base for views shown in dockable panes. The constructor caps the height, sets how Ctrl+Tab moves
 * focus and makes each view its own focus scope. UI Automation sees the view as a Pane.
 */
using System.Windows;
using System.Windows.Automation.Peers;
using OblaRo.ViewModels;
using OblaRo.Views;

namespace OblaRo.Windows.Views
{
    [DockablePresentation]
    public class DockableViewBase<TViewModel> : ViewBase<TViewModel>
        where TViewModel : class, IDockableViewModel
    {
        public DockableViewBase() : base()
        {
            // Limits the view to 3000 device-independent pixels in height.
            MaxHeight = 3000;
            // Continue lets Ctrl+Tab move through the view's children and then out past its edges
            // instead of cycling inside it.
            System.Windows.Input.KeyboardNavigation.SetControlTabNavigation(this, System.Windows.Input.KeyboardNavigationMode.Continue);
            // As its own focus scope, each pane remembers its own focused element separately from
            // the other panes.
            System.Windows.Input.FocusManager.SetIsFocusScope(this, true);
        }

        protected override AutomationPeer OnCreateAutomationPeer()
        {
            return new ViewAutomationPeer(this, AutomationControlType.Pane);
        }
    }
}
