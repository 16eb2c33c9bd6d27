/*
 * Shared context for preference panes. It holds the hotkey list with a reload and supplies default
 * app settings asynchronously.
 */
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Settings;
using OblaRo.Threading;

namespace OblaRo.ViewModels.Preferences
{
    public interface IPreferencesViewModelContext : IViewModelContext
    {
        void ReloadHotkeys();
        Task<IAppSettings> GetDefaults();
        IReadOnlyArray<CommandHotkeyViewModel> Hotkeys { get; }
    }
}
