/*
 * Contract pairing a command with its hotkey, name, category and preset, plus a settable colour.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MvvmCross.ViewModels;
using OblaRo.Drawing;

namespace OblaRo.ViewModels.Preferences
{
    public interface ICommandHotkeyViewModel : IViewModel
    {
        OblaRo.Commands.ICommand Command { get; }
        string CommandName { get; }
        IHotkey Hotkey { get; }
        OblaRo.Commands.CommandCategory Category { get; }
        Color Color { get; set; }
        int Preset { get; }
    }
}
