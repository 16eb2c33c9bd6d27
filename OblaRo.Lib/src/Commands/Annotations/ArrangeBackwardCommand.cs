/*
 * Sends the first contextual item of a presentation one step back in its stacking order and
 * records the change for undo. Whether it can run follows that item's CanArrangeBackward flag.
 * With no contextual item it returns Cancelled and leaves the canvas alone.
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


public interface IArrangeBackwardCommand : ICommand<IPresentationViewModel> { }

[ServiceRegistration( ServiceInstanceScope.SingleInstance, typeof( IArrangeBackwardCommand ) )]
public class ArrangeBackwardCommand : PresentationViewModelCommandBase, IArrangeBackwardCommand
{

	public ArrangeBackwardCommand( ICommandContext commandContext) : base(commandContext)
	{
		DisplayName = "Send Backward";
		Category = CommandCategory.Annotation;
	}


	/// <summary>
	/// Only the first contextual item counts, so other selected items have no say. A null view
	/// model or empty contextual content gives false.
	/// </summary>
	protected override bool CanExecuteOverride( IPresentationViewModel viewModel, ICaseContext caseContext )
    {
        var content = viewModel?.ContextualContent.ReadOnly.FirstOrDefault();
        if( content is null )
        {
            return false;
        }
        return content.CanArrangeBackward;
    }


    protected override Task<CommandResult> ExecuteOverride( IPresentationViewModel viewModel, ICaseContext caseContext, IExecutionStatus status )
    {
        var content = viewModel?.ContextualContent.ReadOnly.FirstOrDefault();
        if( content is null )
        {
            return Task.FromResult( CommandResult.Cancelled );
        }
        // Passing false asks for a single step. The returned change goes to the view model's undo
        // list together with this command.
        var change = content.SendBackward( false );
        viewModel.AddUndoAction( change, this );
        return Task.FromResult( CommandResult.Completed );
    }
}
