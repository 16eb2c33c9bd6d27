/*
 * View that hosts the dock manager, registered with ServiceInstanceScope.PerDependency. It exposes
 * itself to UI Automation as a Group. When full keyboard navigation is off, its key handler stops
 * the dock manager from acting on Ctrl+Tab and Alt+F7.
 */
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Input;
using System.ComponentModel.Design;
using Infragistics.Windows.Automation.Peers.DockManager;
using Infragistics.Windows.DockManager;
using OblaRo.Services;
using OblaRo.ViewModels;
using OblaRo.Windows.Views;

namespace OblaRo.Views
{
    [ServiceRegistration(ServiceInstanceScope.PerDependency)]
    public partial class DockView : DockViewBase
    {
        public DockView() : base()
        {
            InitializeComponent();
        }

        protected override AutomationPeer OnCreateAutomationPeer()
        {
            return new ViewAutomationPeer(this, AutomationControlType.Group);
        }

        // Fix for InFragistics bug having two tab panes and Ctrl+Tab keyboard shortcut
        // blocking normal keyboard activities like Ctrl+A
        private void DockManager_KeyDown(object sender, KeyEventArgs e)
        {
            // With full keyboard navigation on, both shortcuts pass through so the dock manager
            // can use them for moving between panes.
            if (Globals.IsFullKeyboardNavigationEnabled) return;
            if (WpfKeyHelper.IsValidHotkey(e))
            {
                var key = WpfKeyHelper.GetKey(e);
                // HasFlag checks below test only whether Control or Alt is present, so added Shift
                // or other modifiers still match.
                var modifier = WpfKeyHelper.GetModifierKeys(e);
                // Ctrl+Tab or Alt+F7
                bool isCtrlTab = key == Key.Tab && modifier.HasFlag(ModifierKeys.Control);
                bool isAltF7 = key == Key.F7 && modifier.HasFlag(ModifierKeys.Alt);
                // Setting Handled stops the event from reaching later handlers that skip handled
                // events, which includes the dock manager's own shortcut handling.
                if (isCtrlTab || isAltF7)
                    e.Handled = true;
            }
        }
    }

    public abstract class DockViewBase : ViewBase<IDockViewModel>
    {
        protected DockViewBase() : base()
        {

        }
    }
}
