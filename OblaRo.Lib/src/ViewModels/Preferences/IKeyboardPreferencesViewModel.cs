/*
 * Keyboard preferences pane that edits a CommandHotkeyViewModel's hotkey asynchronously.
 */
using System.Threading.Tasks;
using MvvmCross.ViewModels;

namespace OblaRo.ViewModels.Preferences
{
    public interface IKeyboardPreferencesViewModel : IPreferencesPaneViewModel
    {
        Task EditHotkey(CommandHotkeyViewModel hotkeyModel);
    }
}
