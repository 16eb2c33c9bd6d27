/*
 * Wraps one command for the hotkey preferences. It edits a clone of the command's hotkey rather
 * than the command's own hotkey object. Color preset commands also carry the preset's color from
 * the presentation settings.
 */
using OblaRo.Commands;
using OblaRo.Commands.Annotations;
using OblaRo.Drawing;

namespace OblaRo.ViewModels.Preferences;

public class CommandHotkeyViewModel : ViewModelBase, ICommandHotkeyViewModel
{
    private Color _color;

    public CommandHotkeyViewModel(ICommand command, IViewModelContext viewModelContext) : base(viewModelContext)
    {
        Command = command;
        Hotkey = command.Hotkey.Clone();

        if (command is IColorPresetCommandBase presetCommand)
        {
            Color = AppSettings.Presentation.ColorPresets[presetCommand.Preset];
        }
    }

    public override string ToString()
    {
        if (Preset < 0)
        {
            return base.ToString()!;
        }

        return $"Color Preset #{Preset}";
    }

    public ICommand Command { get; }
    public string CommandName => Command.DisplayName;
    public IHotkey Hotkey { get; }
    public CommandCategory Category => Command.Category;

    public Color Color
    {
        get => _color;
        set => Notifier.SetProperty(ref _color, value);
    }

    /// <summary>
    /// Commands that are not color presets get -1, which ToString treats as "no preset"; a preset
    /// command with Preset 3 shows as "Color Preset #3".
    /// </summary>
    public int Preset => (Command as IColorPresetCommandBase)?.Preset ?? -1;
}
