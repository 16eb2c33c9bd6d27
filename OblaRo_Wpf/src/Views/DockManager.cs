/*
 * Replaces the Infragistics dock manager's automation peer so UI Automation clients report the
 * control type as "Dockable Pane Region". All other XamDockManager automation behavior is
 * inherited unchanged.
 */
using MvvmCross;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using Infragistics.Windows.Automation.Peers.DockManager;
using Infragistics.Windows.DockManager;
using Infragistics.Windows.DockManager.Events;
using OblaRo.Extensions;
using OblaRo.Services;

namespace OblaRo.Views
{
    public class DockManager : XamDockManager
    {
        protected override AutomationPeer OnCreateAutomationPeer()
        {
            return new DockManagerAutomationPeer(this);
        }
    }

    public class DockManagerAutomationPeer : XamDockManagerAutomationPeer
    {

        public DockManagerAutomationPeer(XamDockManager owner) : base(owner)
        {

        }

        /// <summary>
        /// Only the localized control type string changes; the rest of the peer comes from
        /// XamDockManagerAutomationPeer.
        /// </summary>
        protected override string GetLocalizedControlTypeCore()
        {
            return "Dockable Pane Region";
        }
    }
}
