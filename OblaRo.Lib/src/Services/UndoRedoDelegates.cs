using System;
using System.Threading.Tasks;

namespace OblaRo.Services;

/// <summary>
/// One entry of the undo history: how to undo and redo a user action.
/// </summary>
public class UndoRedoDelegates
{
    private readonly Func<Task> _undo;
    private readonly Func<Task> _redo;

    public UndoRedoDelegates(Func<Task> undo, Func<Task> redo, UserAction action)
    {
        _undo = undo;
        _redo = redo;
        Action = action;
    }

    public UserAction Action { get; }

    public Task Undo() => _undo();

    public Task Redo() => _redo();
}
