/*
 * Brings the first contextual item of a presentation one step forward in its stacking order and
 * records the change for undo. Whether it can run follows that item's CanArrangeForward flag. With
 * no contextual item it returns Cancelled and leaves the canvas alone.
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


public interface IArrangeForwardCommand : ICommand<IPresentationViewModel> { }

[ServiceRegistration( ServiceInstanceScope.SingleInstance, typeof( IArrangeForwardCommand ) )]
public class ArrangeForwardCommand : PresentationViewModelCommandBase, IArrangeForwardCommand
{

	public ArrangeForwardCommand( ICommandContext commandContext) : base(commandContext)
	{
		DisplayName = "Bring Forward";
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
        return content.CanArrangeForward;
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
        var change = content.BringForward( false );
        viewModel.AddUndoAction( change, this );
        return Task.FromResult( CommandResult.Completed );
    }
}
