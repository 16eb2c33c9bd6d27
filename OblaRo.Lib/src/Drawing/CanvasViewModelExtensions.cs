using OblaRo.Commands;
using OblaRo.Drawing.Annotations;
using OblaRo.Services;
using OblaRo.ViewModels;

namespace OblaRo.Drawing;

/// <summary>
/// Records canvas changes in a canvas view model's undo history: undo applies a change's initial
/// state to the view model's content, redo its final state.
/// </summary>
public static class CanvasViewModelExtensions
{
    /// <summary>
    /// Records <paramref name="change"/> under <paramref name="action"/>; a change that changes
    /// nothing is not recorded.
    /// </summary>
    public static void AddUndoAction(this ICanvasViewModel viewModel, CanvasChange change, UserAction action)
    {
        if (viewModel is null || change is null || !change.HasChanges)
            return;

        var content = viewModel.Content;
        viewModel.UndoService.AddAction(new UndoRedoDelegates(
            () => change.ApplyInitial(content),
            () => change.ApplyFinal(content),
            action));
    }

    /// <summary>
    /// Records <paramref name="change"/> under the name of the command that made it.
    /// </summary>
    public static void AddUndoAction(this ICanvasViewModel viewModel, CanvasChange change, CommandBase command)
    {
        viewModel.AddUndoAction(change, new UserAction(command.DisplayName));
    }

    /// <summary>
    /// Records that <paramref name="annotation"/> was added to its parent.
    /// </summary>
    public static void AddUndoAction(this ICanvasViewModel viewModel, Annotation annotation)
    {
        if (annotation?.Parent is not CanvasDrawing parent)
            return;

        viewModel.AddUndoAction(CanvasChange.Create(annotation, null, parent), new UserAction($"Add {annotation.DisplayName}"));
    }

    /// <summary>
    /// Records that <paramref name="annotation"/> was erased from <paramref name="removedFrom"/>.
    /// </summary>
    public static void AddUndoAction(this ICanvasViewModel viewModel, Annotation annotation, AnnotatedDrawing removedFrom)
    {
        if (annotation is null || removedFrom is null)
            return;

        viewModel.AddUndoAction(CanvasChange.Create(null, annotation, removedFrom), new UserAction($"Erase {annotation.DisplayName}"));
    }
}
