/*
 * Hotkey-capture dialog: a key press in the view becomes the view model's Hotkey when WpfKeyHelper
 * accepts it as a hotkey, and exceptions are logged instead of escaping the input handler.
 */
using System;
using System.Windows;
using System.Windows.Input;
using OblaRo.Commands;
using OblaRo.ViewModels.Preferences;
using OblaRo.Windows.Views;

namespace OblaRo.Views.Preferences
{
    [ServiceRegistration]
    public partial class EditHotkeyView
        : DialogViewBase<IEditHotkeyViewModel>
    {
        public EditHotkeyView()
        {
            InitializeComponent();
        }

        private void HandlePreviewKeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                if (ViewModel == null)
                {
                    return;
                }

                // Keys that WpfKeyHelper rejects as hotkeys are left unhandled, so they keep their
                // normal behaviour in the dialog.
                if (ViewModel == null || !WpfKeyHelper.IsValidHotkey(e))
                {
                    return;
                }

                // The hotkey is only built when the shared command manager is a WpfCommandManager;
                // otherwise the key press is ignored and stays unhandled.
                if (WpfCommandManager.Instance is WpfCommandManager c)
                {
                    ViewModel.Hotkey = c.CreateHotkey(e);
                    // Marking the event handled stops the captured key from also acting on the
                    // dialog's controls.
                    e.Handled = true;
                }
            }
            catch (Exception ex)
            {
                Log.Handle(ex);
            }
        }
    }
}
