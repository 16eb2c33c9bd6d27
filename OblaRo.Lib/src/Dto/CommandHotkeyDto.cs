/*
 * Carries a command name and its hotkey string; both directions copy the two values as they are,
 * nulls included.
 */
using OblaRo.Settings;

namespace OblaRo.Dto;

public class CommandHotkeyDto : CreateableDto<CommandHotkey>
{
    public CommandHotkeyDto()
    { }


    public CommandHotkeyDto( CommandHotkey k )
    {
        Command = k.Command;
        Hotkey = k.Hotkey;
    }


    public override void CopyTo( CommandHotkey destination, bool deepCopy = false )
    {
        destination.Command = Command;
        destination.Hotkey = Hotkey;
    }


    public string? Command { get; set; }

    public string? Hotkey { get; set; }
} // class CommandHotkeyDto
