/*
 * Presentation preferences pane that also edits a command's hotkey asynchronously.
 */
using System.Threading.Tasks;
using MvvmCross.ViewModels;

namespace OblaRo.ViewModels.Preferences
{
    public interface IPresentationPreferencesViewModel : IPreferencesPaneViewModel
    {
        Task EditHotkey(CommandHotkeyViewModel hotkeyModel);
    }
}
