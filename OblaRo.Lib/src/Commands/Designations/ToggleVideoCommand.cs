/*
 * Shows or hides the video of the active script canvas, registers an undo step that can restore
 * either state, and then refreshes the view model's content info. CanExecute is stricter than
 * Execute: besides a script canvas, it needs the canvas's current scene to be an
 * IDesignationAnimation. The constructor marks four InvalidatesWhen triggers, so that availability
 * is tied to changes in active media, record selection, playback state and presentation mode.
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

public interface IToggleVideoCommand : ICommand<IPresentationViewModel> { }


[ServiceRegistration( ServiceInstanceScope.SingleInstance, typeof( IToggleVideoCommand ) )]
public class ToggleVideoCommand : PresentationViewModelCommandBase, IToggleVideoCommand
{

	public ToggleVideoCommand( ICommandContext commandContext) : base(commandContext)
	{
        DisplayName = "Hide/Show Video";
		Category = CommandCategory.Designations;

        // The current scene can change with media, selection, playback or mode, so these four
        // triggers are the events tied to this command's scene-based check.
        InvalidatesWhen.ActiveMediaChanged = true;
        InvalidatesWhen.RecordSelectionChanged = true;
        InvalidatesWhen.PlaybackStateChanged = true;
        InvalidatesWhen.PresentationModeChanged = true;

        Priority = 2;
	}


	protected override bool CanExecuteOverride( IPresentationViewModel viewModel, ICaseContext caseContext )
    {
        // Both casts use as and ?., so a null view model, a canvas that is not a script canvas, or
        // any other kind of scene all give false.
        var scriptCanvas = viewModel?.ActiveCanvas as IScriptCanvas;
        var scene = scriptCanvas?.CurrentScene as IDesignationAnimation;
        return scene is not null;
    }


    protected override Task<CommandResult> ExecuteOverride( IPresentationViewModel viewModel, ICaseContext caseContext, IExecutionStatus status )
    {
        var canvas = viewModel?.ActiveCanvas as IScriptCanvas;
        if( canvas is null )
        {
            return Task.FromResult( CommandResult.Cancelled );
        }
        // The returned change holds both PreviousValue and Value. Undo and redo set these fixed
        // values instead of toggling again, and no change returns Cancelled without an undo entry.
        var change = canvas.ToggleVideo();
        if( change.Changed == false )
        {
            return Task.FromResult( CommandResult.Cancelled );
        }
        viewModel.UndoService.AddAction( () => canvas.SetVideoVisibility( change.PreviousValue ), () => canvas.SetVideoVisibility( change.Value ), new UserAction( change.Value ? "Show Video" : "Hide Video" ) );
        // The content info is refreshed only after a real change has been registered. The
        // Cancelled paths above skip it.
        viewModel.RefreshContentInfo();
        return Task.FromResult( CommandResult.Completed );
    }
}
