/*
 * Code-behind for the keyboard preferences pane. Double-clicking a command row opens the hotkey
 * editor for that row, and each category's Default button resets that category through the
 * concrete view model. Wheel turns are re-raised from the sender, the same way as in the general
 * pane.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using OblaRo.Commands;
using OblaRo.Extensions;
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
        /// A double-click on a command row opens the hotkey editor for it.
        /// </summary>
        private void HandleHotkeyDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Reads the ListBox's selected item, not the row under the pointer, and does nothing
            // unless that item is a CommandHotkeyViewModel.
            if (((ListBox)sender).SelectedItem is CommandHotkeyViewModel hotkey)
                ViewModel?.EditHotkey(hotkey).HandleFaulted(LogAspect.UI);
        }

        /// <summary>
        /// Each category's Default button carries its category in Tag.
        /// </summary>
        private void HandleCategoryDefaultClick(object sender, RoutedEventArgs e)
        {
            // Both a KeyboardPreferencesViewModel and a CommandCategory Tag are required; if
            // either is missing, the click is ignored.
            if (ViewModel is KeyboardPreferencesViewModel vm && ((FrameworkElement)sender).Tag is CommandCategory category)
                vm.ResetCategory(category);
        }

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
            // Handling the preview event stops the inner list from consuming the wheel, so the
            // copied event scrolls the pane from sender outward.
            e.Handled = true;
        }
    }
}
