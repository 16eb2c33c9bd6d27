using System;
using System.Threading.Tasks;
using OblaRo.Commands;
using OblaRo.Drawing;

namespace OblaRo.Services;

/// <summary>
/// The forms in which the undo history takes an entry: its undo and redo steps (run synchronously
/// or as tasks) and what names it (a user action, its kind or the command that made it), or a
/// canvas change of some content.
/// </summary>
public static class UndoServiceExtensions
{
    public static void AddAction(this IUndoService undoService, Func<Task> undo, Func<Task> redo, UserAction action)
        => undoService.AddAction(new UndoRedoDelegates(undo, redo, action));

    public static void AddAction(this IUndoService undoService, Action undo, Action redo, UserAction action)
        => undoService.AddAction(
            () => { undo(); return Task.CompletedTask; },
            () => { redo(); return Task.CompletedTask; },
            action);

    public static void AddAction(this IUndoService undoService, Func<Task> undo, Func<Task> redo, UserActionType actionType)
        => undoService.AddAction(undo, redo, new UserAction(actionType));

    public static void AddAction(this IUndoService undoService, Action undo, Action redo, UserActionType actionType)
        => undoService.AddAction(undo, redo, new UserAction(actionType));

    public static void AddAction(this IUndoService undoService, Action undo, Action redo, ICommandBase command)
        => undoService.AddAction(undo, redo, new UserAction(command));

    /// <summary>
    /// Undo applies the change's initial state to <paramref name="content"/>, redo its final
    /// state. A change that changes nothing is not recorded.
    /// </summary>
    public static void AddAction(this IUndoService undoService, CanvasChange change, ICanvasList content, UserAction action)
    {
        if (change is null || !change.HasChanges)
            return;

        undoService.AddAction(new UndoRedoDelegates(
            () => change.ApplyInitial(content),
            () => change.ApplyFinal(content),
            action));
    }
}
