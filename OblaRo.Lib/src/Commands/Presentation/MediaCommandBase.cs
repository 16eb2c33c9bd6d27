/*
 * Shared base for commands that change the media drawing active in a presentation's active pane.
 * Subclasses supply Update; this base finds the view model, checks that active media exists and
 * passes that drawing to Update. When the base lookup finds no view model, the presentation viewer
 * is used if it is shown.
 */
using OblaRo.Drawing;
using OblaRo.Drawing.Animation;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Commands.Presentation;

public abstract class MediaCommandBase : PresentationViewModelCommandBase
{
	protected abstract Task Update( MediaDrawing media, IPresentationViewModel viewModel, ICaseContext caseContext );

	public MediaCommandBase( ICommandContext commandContext )
		: base( commandContext ) { }

	protected override bool CanExecuteOverride( IPresentationViewModel? viewModel, ICaseContext caseContext )
	{
		// The pattern `is not { }` is false only when the whole chain yields a media drawing, so a
		// missing view model, pane or media each disable the command.
		if ( viewModel?.Content.ActivePane?.ActiveMedia is not { } )
			return false;

		return true;
	}

	protected override bool TryPrepareParameter( ref IPresentationViewModel? viewModel )
	{
		// A view model found by the base lookup takes precedence over the viewer fallback.
		if ( base.TryPrepareParameter( ref viewModel ) )
			return true;

		if ( CommandContext.NavigationService.Presentation.Viewer.IsShown )
		{
			viewModel = CommandContext.NavigationService.Presentation.Viewer;
			return true;
		}

		return false;
	}

	protected override async Task<CommandResult> ExecuteOverride( IPresentationViewModel viewModel,
		ICaseContext caseContext, IExecutionStatus status )
	{
		var drawing = viewModel?.Content?.ActivePane?.ActiveMedia;

		// The chain is checked again here; if it yields no media, the command reports Cancelled
		// and Update is not called.
		if ( drawing == null )
			return CommandResult.Cancelled;

		await Update( drawing, viewModel!, caseContext );
		return CommandResult.Completed;
	}
}
