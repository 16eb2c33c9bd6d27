/*
 * Moves the first contextual item of a presentation to the front of its stacking order and records
 * the change for undo. It shares the CanArrangeForward check with the one-step Bring Forward
 * command. With no contextual item it returns Cancelled and leaves the canvas alone.
 */
using System.Linq;
using System.Threading.Tasks;
using OblaRo.Commands.Presentation;
using OblaRo.Drawing;
using OblaRo.Services;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Presentation;
using OblaRo.Threading;


namespace OblaRo.Commands.Annotations;


public interface IArrangeToFrontCommand : ICommand<IPresentationViewModel> { }

[ServiceRegistration( ServiceInstanceScope.SingleInstance, typeof( IArrangeToFrontCommand ) )]
public class ArrangeToFrontCommand : PresentationViewModelCommandBase, IArrangeToFrontCommand
{

	public ArrangeToFrontCommand( ICommandContext commandContext) : base(commandContext)
	{
		DisplayName = "Bring To Front";
		Category = CommandCategory.Annotation;
	}


	/// <summary>
	/// Only the first contextual item counts. A null view model or empty contextual content gives
	/// false.
	/// </summary>
	protected override bool CanExecuteOverride( IPresentationViewModel viewModel, ICaseContext caseContext )
    {
        var content = viewModel?.ContextualContent.ReadOnly.FirstOrDefault();
        if( content is null )
        {
            return false;
        }
        return content.CanArrangeForward;
    }


    protected override Task<CommandResult> ExecuteOverride( IPresentationViewModel viewModel, ICaseContext caseContext, IExecutionStatus status )
    {
        var content = viewModel?.ContextualContent.ReadOnly.FirstOrDefault();
        if( content is null )
        {
            return Task.FromResult( CommandResult.Cancelled );
        }
        // This is the same call the one-step command makes, but with true instead of false. The
        // returned change is handed to the undo list along with this command.
        var change = content.BringForward( true );
        viewModel.AddUndoAction( change, this );
        return Task.FromResult( CommandResult.Completed );
    }
}
