/*
 * Dialog contract for editing one command's hotkey against a read-only map of commands to hotkeys,
 * with a reset.
 */
using System.Collections.Generic;
using MvvmCross.ViewModels;
using OblaRo.Drawing;
using OblaRo.Services;
using OblaRo.Collections;

namespace OblaRo.ViewModels.Preferences
{
    public interface IEditHotkeyViewModel : IDialogViewModel
    {
        void Reset();
        IHotkey Hotkey { get; set; }
        OblaRo.Commands.ICommand Command { get; set; }
        IReadOnlyDictionary<OblaRo.Commands.ICommand, IHotkey> AllCommands { get; set; }
    }
}
