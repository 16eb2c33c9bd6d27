/*
 * Media bar pane view docked at the bottom. It comes with a tab control subclass that leaves
 * Ctrl+Tab unhandled, so the key doesn't switch its tabs.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using OblaRo.ViewModels;
using OblaRo.Windows.Views;

namespace OblaRo.Views
{
    [ServiceRegistration(ServiceInstanceScope.PerchedInstance), DockablePresentation(Position = DockPosition.DockedBottom, InsertAtBeginning = true, DesiredPaneWidth = 280)]
    public partial class MediaBarView : DockableViewBase<IMediaBarViewModel>
    {
        public MediaBarView()
        {
            InitializeComponent();
        }
    }

    public class MediaBarTabControl : TabControl
    {
        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            // Only Ctrl alone matches. Ctrl+Shift+Tab also carries Shift, so it still reaches the
            // base handler.
            if (e.Key == Key.Tab && e.KeyboardDevice.Modifiers == ModifierKeys.Control)
            {
                return;
            }

            base.OnPreviewKeyDown(e);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Returning without the base call leaves the event unhandled, so it keeps routing to
            // elements outside the tab control.
            if (e.Key == Key.Tab && e.KeyboardDevice.Modifiers == ModifierKeys.Control)
            {
                return;
            }

            base.OnKeyDown(e);
        }
    }
}
