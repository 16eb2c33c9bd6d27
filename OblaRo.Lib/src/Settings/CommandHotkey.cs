/*
 * Stores a command and its hotkey as plain strings, taken from the command name and the hotkey's
 * display name, so the pair can be copied and compared as text.
 */
using OblaRo.Commands;

namespace OblaRo.Settings;

public class CommandHotkey : ConstructibleObject<CommandHotkey>
{
	public string Command { get; set; }

	public string Hotkey { get; set; }

	public CommandHotkey() { }

	public CommandHotkey(ICommand command, IHotkey hotkey)
	{
		Command = command.CommandName;
		Hotkey = hotkey.DisplayName;
	}

	public override void CopyTo(CommandHotkey destination, bool deepCopy = false)
	{
		destination.Command = Command;
		destination.Hotkey = Hotkey;
	}

	public override bool IsEquivalent(object other, Tolerance tolerance)
	{
		// The tolerance is ignored, and both strings are compared with ==, so two instances with
		// null fields count as equivalent.
		return other is CommandHotkey ch && Command == ch.Command && Hotkey == ch.Hotkey;
	}
}
