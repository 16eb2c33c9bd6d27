/*
 * Flips the linked split-screen setting of the active script canvas and registers an undo step
 * that can restore either side of the flip. The command is available only while the active canvas
 * is an IScriptCanvas. It returns Cancelled when there is no such canvas or when the toggle
 * reports no change.
 */
using System.Threading.Tasks;
using OblaRo.Commands.Presentation;
using OblaRo.Drawing;
using OblaRo.Drawing.Animation;
using OblaRo.Services;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Presentation;
using OblaRo.Threading;


namespace OblaRo.Commands.Designations;

public interface IToggleLinkSplitScreenCommand : ICommand<IPresentationViewModel> { }


[ServiceRegistration( ServiceInstanceScope.SingleInstance, typeof( IToggleLinkSplitScreenCommand ) )]
public class ToggleLinkSplitScreenCommand : PresentationViewModelCommandBase, IToggleLinkSplitScreenCommand
{

	public ToggleLinkSplitScreenCommand( ICommandContext commandContext) : base(commandContext)
	{
        DisplayName = "Toggle Link Split-screen";
		Category = CommandCategory.Designations;
        Priority = 1;
	}


	protected override bool CanExecuteOverride( IPresentationViewModel viewModel, ICaseContext caseContext )
    {
        return viewModel?.ActiveCanvas is IScriptCanvas;
    }


    protected override Task<CommandResult> ExecuteOverride( IPresentationViewModel viewModel, ICaseContext caseContext, IExecutionStatus status )
    {
        var canvas = viewModel?.ActiveCanvas as IScriptCanvas;
        if( canvas is null )
        {
            return Task.FromResult( CommandResult.Cancelled );
        }
        // The returned change holds both PreviousValue and Value. The undo and redo actions
        // capture these, so replaying them sets fixed values instead of toggling again, which
        // keeps repeated undo and redo in step.
        var change = canvas.ToggleLinkedSplitScreen();
        if( change.Changed == false )
        {
            return Task.FromResult( CommandResult.Cancelled );
        }
        // The label follows the new value: true gives "Set link split-screen" and false gives
        // "Unset link split-screen".
        viewModel.UndoService.AddAction( () => canvas.SetLinkedSplitScreen( change.PreviousValue ), () => canvas.SetLinkedSplitScreen( change.Value ), new UserAction( change.Value ? "Set link split-screen" : "Unset link split-screen" ) );
        return Task.FromResult( CommandResult.Completed );
    }
}
