/*
 * Runs the hotkeys pane of the preferences. Reload splits the context's shared
 * CommandHotkeyViewModel list into six per-category lists that hold the same model objects.
 * EditHotkey and ResetCategory write into those models' hotkeys. IsDirty compares each model with
 * its command's current hotkey. SaveChanges stores only the hotkeys that differ from the command
 * default as custom hotkeys.
 */
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Extensions;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Threading;

namespace OblaRo.ViewModels.Preferences;

[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IKeyboardPreferencesViewModel))]
public sealed class KeyboardPreferencesViewModel : PreferencesPaneViewModelBase, IKeyboardPreferencesViewModel
{
    /// <summary>
    /// Called once per EditHotkey, so each dialog gets its own editor model.
    /// </summary>
    private readonly Func<IEditHotkeyViewModel> _editHotkeyModelFactory;

    public KeyboardPreferencesViewModel(Func<IEditHotkeyViewModel> editHotkeyModelFactory, IPreferencesViewModelContext viewModelContext) : base(viewModelContext)
    {
        _editHotkeyModelFactory = editHotkeyModelFactory;
        DisplayName = "Hotkeys";
        // Each of the six lists is enabled for view synchronization in the constructor, before
        // Reload first fills it.
        this.SetViewSynchronizationEnabled(GeneralHotkeys, true);
        this.SetViewSynchronizationEnabled(AnnotationHotkeys, true);
        this.SetViewSynchronizationEnabled(PresentationHotkeys, true);
        this.SetViewSynchronizationEnabled(MediaHotkeys, true);
        this.SetViewSynchronizationEnabled(DesignationHotkeys, true);
        this.SetViewSynchronizationEnabled(PlaybackHotkeys, true);
    }

    public ObservableList<CommandHotkeyViewModel> GeneralHotkeys { get; } = new();
    public ObservableList<CommandHotkeyViewModel> AnnotationHotkeys { get; } = new();
    public ObservableList<CommandHotkeyViewModel> PresentationHotkeys { get; } = new();
    public ObservableList<CommandHotkeyViewModel> MediaHotkeys { get; } = new();
    public ObservableList<CommandHotkeyViewModel> DesignationHotkeys { get; } = new();
    public ObservableList<CommandHotkeyViewModel> PlaybackHotkeys { get; } = new();

    /// <summary>
    /// Picks the list for the category and copies each command's default hotkey into its model. A
    /// category with no case leaves the empty array, so nothing changes. The copy is queued on the
    /// main thread and not awaited; any fault is passed to HandleFaulted with the
    /// background-operation log aspect. Only the models change here, so IsDirty sees the reset, and
    /// a later SaveChanges drops those commands from the custom hotkeys.
    /// </summary>
    public void ResetCategory(CommandCategory cat)
    {
        IReadOnlyArray<CommandHotkeyViewModel> commands = ReadOnlyArray<CommandHotkeyViewModel>.Empty;

        switch (cat)
        {
            case CommandCategory.General:
                commands = GeneralHotkeys.ReadOnly;
                break;
            case CommandCategory.Annotation:
                commands = AnnotationHotkeys.ReadOnly;
                break;
            case CommandCategory.Presentation:
                commands = PresentationHotkeys.ReadOnly;
                break;
            case CommandCategory.Media:
                commands = MediaHotkeys.ReadOnly;
                break;
            case CommandCategory.Designations:
                commands = DesignationHotkeys.ReadOnly;
                break;
            case CommandCategory.Playback:
                commands = PlaybackHotkeys.ReadOnly;
                break;
        }

        OblaRoContext.MainThreadDispatcher.InvokeAsync(() =>
        {
            foreach (var command in commands)
            {
                command.Command.DefaultHotkey.CopyTo(command.Hotkey);
            }
        }).HandleFaulted(LogAspect.Tasks_BackgroundOperation);
    }

    /// <summary>
    /// The context already orders its hotkeys by category and then display name, and Where keeps
    /// that order, so each list comes out sorted by display name.
    /// </summary>
    public override Task Reload(bool reloadCaseSettings)
    {
        return TaskHelper.InvokeAndReturnAsTask(() =>
        {
            var allHotkeys = ViewModelContext.Hotkeys;
            var general = allHotkeys.Where(c => c.Command.Category == CommandCategory.General).ToReadOnly();
            var annotation = allHotkeys.Where(c => c.Category == CommandCategory.Annotation).ToReadOnly();
            var presentation = allHotkeys.Where(c => c.Category == CommandCategory.Presentation).ToReadOnly();
            var media = allHotkeys.Where(c => c.Category == CommandCategory.Media).ToReadOnly();
            var designations = allHotkeys.Where(c => c.Category == CommandCategory.Designations).ToReadOnly();
            var playback = allHotkeys.Where(c => c.Category == CommandCategory.Playback).ToReadOnly();

            GeneralHotkeys.SetItems(general);
            AnnotationHotkeys.SetItems(annotation);
            PresentationHotkeys.SetItems(presentation);
            MediaHotkeys.SetItems(media);
            DesignationHotkeys.SetItems(designations);
            PlaybackHotkeys.SetItems(playback);
        });
    }

    public override bool Validate()
    {
        return true;
    }

    /// <summary>
    /// Custom hotkeys hold only overrides: a model whose hotkey equals the command default is left
    /// out, so a command reset to default loses its entry. For example, if two of forty commands
    /// differ from their defaults, CustomHotkeys is replaced with exactly those two entries.
    /// </summary>
    public override Task SaveChanges()
    {
        var modified = ReadOnlyArray.Concat(GeneralHotkeys.ReadOnly, AnnotationHotkeys.ReadOnly, PresentationHotkeys.ReadOnly,
                MediaHotkeys.ReadOnly, DesignationHotkeys.ReadOnly, PlaybackHotkeys.ReadOnly)
            .Where(h => !h.Command.DefaultHotkey.IsEquivalent(h.Hotkey))
            .Select(h => new CommandHotkey(h.Command, h.Hotkey))
            .ToReadOnly();
        OblaRoContext.AppSettings.UserInterface.CustomHotkeys.SetItems(modified);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Compares against the command's current hotkey, not its default, and stops at the first
    /// difference. An exception comes back as a faulted task instead of being thrown to the caller.
    /// </summary>
    public override Task<bool> IsDirty()
    {
        try
        {
            foreach (var model in ReadOnlyArray.Concat(GeneralHotkeys.ReadOnly, AnnotationHotkeys.ReadOnly, PresentationHotkeys.ReadOnly, MediaHotkeys.ReadOnly, DesignationHotkeys.ReadOnly, PlaybackHotkeys.ReadOnly))
            {
                if (!model.Hotkey.IsEquivalent(model.Command.Hotkey))
                {
                    return Task.FromResult(true);
                }
            }

            return Task.FromResult(false);
        }
        catch (Exception ex)
        {
            return Task.FromException<bool>(ex);
        }
    }

    /// <summary>
    /// For read-only hotkeys the user only sees a message. Otherwise the editor gets a map from
    /// every command in the context to its model's hotkey, plus this model's own hotkey object.
    /// Only a Yes result copies the editor's hotkey back into the model.
    /// </summary>
    public async Task EditHotkey(CommandHotkeyViewModel hotkeyModel)
    {
        if (hotkeyModel.Command.IsHotkeyReadOnly)
        {
            await NavigationService.ShowMessageDialog("The hotkey for this command can't be changed.");
            return;
        }

        var allCommands = ViewModelContext.Hotkeys.ToDictionary(k => k.Command, v => v.Hotkey);

        var editor = _editHotkeyModelFactory();
        editor.AllCommands = allCommands;
        editor.Command = hotkeyModel.Command;
        editor.Hotkey = hotkeyModel.Hotkey;

        var result = await editor.ShowDialog();
        if (result == DialogResult.Yes)
        {
            editor.Hotkey.CopyTo(hotkeyModel.Hotkey);
        }
    }
}
