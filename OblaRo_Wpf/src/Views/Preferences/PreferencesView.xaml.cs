/*
 * Code-behind for the preferences dialog. Selecting a navigation item takes the pane view model
 * from its Tag, hides the current pane, and after a short delay makes the new pane current.
 * Showing advanced settings moves keyboard focus into the advanced group box once it has had time
 * to appear. Both steps run through the dispatcher, and their faults go to HandleFaulted.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using OblaRo.Extensions;
using OblaRo.ViewModels.Preferences;
using OblaRo.Windows.Views;
using OblaRo.Windows.Extensions;

namespace OblaRo.Views.Preferences
{
    /// <summary>
    /// Interaction logic for PreferencesView.xaml
    /// </summary>
    [ServiceRegistration]
    public partial class PreferencesView
        : PreferencesViewBase
    {
        public PreferencesView()
        {
            InitializeComponent();
        }

        private void SelectedPreferencePaneChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // A selected item with no Tag, or a Tag of another type, gives null, so
            // SelectedPaneModel is cleared.
            var selected = (e.NewValue as FrameworkElement)?.Tag as IPreferencesPaneViewModel;
            var vm = ViewModel;
            if (vm == null) return;

            async Task mg()
            {
                // workaround, transition for paging is FAILING unless this delay is present.
                if (vm.SelectedPaneModel != null) vm.SelectedPaneModel.IsVisible = false;

                // The old pane is hidden before the 10 ms pause and the new pane is set after it,
                // and the transition depends on that order.
                await Task.Delay(10);
                vm.SelectedPaneModel = selected;
            }
            Dispatcher.InvokeAsync(async () => await mg()).HandleFaulted(LogAspect.UI);
        }

        private void HandleShowAdvanceSettingsClick(object sender, RoutedEventArgs e)
        {
            {
                Dispatcher.InvokeAsync(async () =>
                {
                    //-- WORKAROUND: Force "focus" on "Advanced Settings" (which is normally unfocusable so user can't tab to it)
                    await Task.Delay(250);
                    // The flag is checked after the 250 ms wait, so if advanced settings are
                    // turned off again in that time, focus is left alone.
                    if (ViewModel is IPreferencesViewModel vm
                        && vm.ShowAdvancedSettings)
                    {
                        // Only a visible GroupBox named grp_Advanced counts, because a hidden
                        // group cannot take focus.
                        if (this.TryFindVisualChild<GroupBox>(c => c.Name == "grp_Advanced" && c.IsVisible, out var grp) == true)
                        {
                            var checkboxes = grp.FindVisualChildren<FrameworkElement>(v => v != null && v.Focusable);
                            // The break gives focus only to the first focusable element found in
                            // the group.
                            foreach(var checkbox in checkboxes)
                            {
                                checkbox.Focus();
                                Keyboard.Focus(checkbox);
                                break;
                            }
                        }
                    }
                }).HandleFaulted(LogAspect.UI);
            }
        }
    }

    public abstract class PreferencesViewBase
        : DialogViewBase<IPreferencesViewModel>
    {
    }
}
