/*
 * Automation peer for a UserControl that reports the control type passed to its constructor in
 * place of the default. StatusBarView, for example, uses it to report StatusBar.
 */
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace OblaRo.Views
{
    public class ViewAutomationPeer : UserControlAutomationPeer
    {
        private AutomationControlType _type;

        public ViewAutomationPeer(UserControl owner, AutomationControlType type)
            : base(owner)
        {
            _type = type;
        }

        protected override AutomationControlType GetAutomationControlTypeCore()
        {
            return _type;
        }
    }
}
