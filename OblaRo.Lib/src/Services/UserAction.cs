using Humanizer;
using OblaRo.Commands;

namespace OblaRo.Services;

/// <summary>
/// A user action in the undo history: its kind, if it has one, and the name the Undo and Redo
/// captions show.
/// </summary>
public class UserAction
{
    public UserAction(string displayName)
    {
        DisplayName = displayName;
    }

    /// <summary>
    /// Named after the command that made the change.
    /// </summary>
    public UserAction(ICommandBase command)
        : this(command.DisplayName)
    {
    }

    /// <summary>
    /// Named after its kind and what it acted on, e.g. MediaShown on "EX-001" gives
    /// "Media shown EX-001".
    /// </summary>
    public UserAction(UserActionType type, string? target = null)
    {
        Type = type;
        DisplayName = string.IsNullOrWhiteSpace(target) ? type.Humanize() : $"{type.Humanize()} {target}";
    }

    public UserActionType? Type { get; }

    public string DisplayName { get; }
}
