using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using OblaRo.ViewModels.Preferences;
using OblaRo.Windows.Views;

namespace OblaRo.Views.Preferences
{
    /// <summary>
    /// Interaction logic for KeyboardPreferencesView.xaml
    /// </summary>
    [ServiceRegistration]
    public partial class KeyboardPreferencesView
        : ScrollingViewBase<IKeyboardPreferencesViewModel>
    {
        public KeyboardPreferencesView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Re-raises the wheel as a bubbling MouseWheel from the sender and marks the preview
        /// handled, so scrolling is passed up rather than taken by inner controls.
        /// </summary>
        private new void ScrollingViewBase_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            var previewInputBubbleEvent =
                new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
                {
                    RoutedEvent = MouseWheelEvent,
                    Source = e.Source,
                };

            var parent = (UIElement)sender;
            parent.RaiseEvent(previewInputBubbleEvent);
            e.Handled = true;
        }
    }
}
