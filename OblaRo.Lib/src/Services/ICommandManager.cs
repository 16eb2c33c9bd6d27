/*
 * Holds the command set and its context, creates hotkeys either blank or from a string, and offers
 * async initialization and invalidation; forceFullRequery defaults to false.
 */
using System.Threading.Tasks;

namespace OblaRo.Services;

public interface ICommandManager
{
    Commands.ICommands Commands { get; }
    ICommandContext CommandContext { get;  }

    IHotkey CreateHotkey();
    IHotkey CreateHotkey(string hotkey);
    Task Initialize();
    Task InvalidateAll(bool forceFullRequery = false);
    Task InvalidateTimelineCommands();
}
