// Stand-in for the Infragistics WPF dock manager (not served by the package registry).
using System.Windows.Automation.Peers;

namespace Infragistics.Windows.Automation.Peers.DockManager
{
    /// <summary>Presents a dock manager to assistive tools as a pane.</summary>
    public class XamDockManagerAutomationPeer : FrameworkElementAutomationPeer
    {
        public XamDockManagerAutomationPeer(Infragistics.Windows.DockManager.XamDockManager owner)
            : base(owner)
        {
        }

        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Pane;

        protected override string GetClassNameCore() => nameof(Infragistics.Windows.DockManager.XamDockManager);
    }
}
