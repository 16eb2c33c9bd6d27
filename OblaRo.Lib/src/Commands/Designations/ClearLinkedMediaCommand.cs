/*
 * Clears the linked media of the script canvas shown in a presentation view model and passes the
 * result to that view model's undo history. The command is enabled only when the active canvas is
 * a script canvas that has an active pane.
 */
using Autofac;
using OblaRo.Commands.Presentation;
using OblaRo.Drawing;
using OblaRo.Drawing.Animation;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Designations;
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Commands.Designations;

public interface IClearLinkedMediaCommand : ICommand<IPresentationViewModel> { }

[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IClearLinkedMediaCommand))]
public class ClearLinkedMediaCommand : PresentationViewModelCommandBase, IClearLinkedMediaCommand
{
    public ClearLinkedMediaCommand(ICommandContext commandContext) :
        base(commandContext)
    {
        DisplayName = "Clear Linked Media";
        Category = CommandCategory.Designations;
        Priority = 2;
    }

    protected override bool CanExecuteOverride(IPresentationViewModel? viewModel, ICaseContext caseContext)
    {
        var script = viewModel?.ActiveCanvas as IScriptCanvas;

        return (script?.ActivePane != null);
    }

    protected override async Task<CommandResult> ExecuteOverride(IPresentationViewModel? viewModel, ICaseContext caseContext, IExecutionStatus status)
    {
        // The view model is cast to ICanvasViewModel to read ActiveCanvas. Any other canvas type
        // leaves script null, and the command then completes without changing anything.
        var script = ((ICanvasViewModel?)viewModel)?.ActiveCanvas as IScriptCanvas;

        if (script != null)
        {
            var result = await script.ClearLinkedMedia();
            // The value returned by ClearLinkedMedia is stored as an undo action together with
            // this command.
            viewModel.AddUndoAction(result, this);
        }

        return CommandResult.Completed;
    }
}
