/*
 * Shared context for the preferences panes. Its constructor builds, once, one
 * CommandHotkeyViewModel per command whose hotkey is not read-only, ordered by category number and
 * then display name. The hotkey pane reads this list through Hotkeys. ReloadHotkeys resets each
 * model's hotkey and preset color from the live command and settings. GetDefaults asks the
 * settings factory for an object and loads defaults into it.
 */
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Commands.Annotations;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Threading;

namespace OblaRo.ViewModels.Preferences;

[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IPreferencesViewModelContext))]
public class PreferencesViewModelContext : ViewModelContext, IPreferencesViewModelContext
{
    private readonly Func<IAppSettings> _appSettingsFactory;

    public PreferencesViewModelContext(Func<IAppSettings> appSettingsFactory, Func<IDragDropListener> dropListenerFactory, Func<IUndoService> undoServiceFactory, IViewBoundCollectionFactory collectionFactory, IClipboardService clipboard, INavigationService navigationService, IViewModelThreadDispatcher dispatcher, ICommandManager commandManager, IOblaRoContext oblaRoContext) : base(dropListenerFactory, undoServiceFactory, collectionFactory, clipboard, navigationService, dispatcher, commandManager, oblaRoContext)
    {
        _appSettingsFactory = appSettingsFactory;

        var hotkeys = CommandManager.Commands.All
            .Where(c => !c.IsHotkeyReadOnly)
            .OrderBy(c => (int)c.Category)
            .ThenBy(c => c.DisplayName)
            .Select(c => new CommandHotkeyViewModel(c, this))
            .ToReadOnly();
        HotkeysInternal.SetItems(hotkeys);
    }

    /// <summary>
    /// Each call asks the factory for settings and awaits LoadDefaults on them before returning.
    /// </summary>
    public async Task<IAppSettings> GetDefaults()
    {
        var defaultSettings = _appSettingsFactory();
        await defaultSettings.LoadDefaults();
        return defaultSettings;
    }

    /// <summary>
    /// Copies into the existing model objects instead of replacing them, so the keyboard pane's
    /// per-category lists keep pointing at the same items.
    /// </summary>
    public void ReloadHotkeys()
    {
        foreach (var command in Hotkeys)
        {
            //so it starts out fresh each time someone opens the preferences
            command.Command.Hotkey.CopyTo(command.Hotkey);

            if (command.Command is IColorPresetCommandBase presetCommand)
            {
                // Indexed by the preset number, the same way the model's constructor sets the
                // color.
                command.Color = AppSettings.Presentation.ColorPresets[presetCommand.Preset];
            }
        }
    }

    protected ObservableList<CommandHotkeyViewModel> HotkeysInternal { get; } = new();

    public IReadOnlyArray<CommandHotkeyViewModel> Hotkeys => HotkeysInternal.ReadOnly;
}
