/*
 * Pans the active pane's media drawing to its top as one undoable canvas change. It mirrors the
 * scroll-to-bottom command, calling PanToTop in place of PanToBottom.
 */
using OblaRo.Drawing;
using OblaRo.Services;
using OblaRo.Spatial;
using OblaRo.Threading;
using System.Threading.Tasks;
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Commands.Presentation
{
	public interface IScrollUpCommand : ICommand<IPresentationViewModel> { }

	[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IScrollUpCommand))]
	public class ScrollUpCommand : PresentationViewModelCommandBase, IScrollUpCommand
	{
		public ScrollUpCommand(ICommandContext commandContext) : base(commandContext)
		{
			this.DisplayName = "Scroll to Top";
		}

		protected override Task<CommandResult> ExecuteOverride(OblaRo.ViewModels.Presentation.IPresentationViewModel viewModel, ICaseContext caseContext, IExecutionStatus status)
		{
			MediaDrawing drawing = viewModel?.Content.ActivePane?.ActiveMedia;
			// A missing view model, active pane or active media cancels the command without
			// starting an interaction.
			if (drawing is null) {
				return Task.FromResult(CommandResult.Cancelled);
			}

			PanInteraction interaction = drawing.BeginInteraction<PanInteraction>(viewModel.CanvasContext);
			interaction.PanToTop();

			// Ending the interaction yields the change that the view model records for undo, with
			// this command as its action.
			CanvasChange canvasChange = interaction.End();
			viewModel.AddUndoAction(canvasChange, this);

			return Task.FromResult(CommandResult.Completed);
		}
	}
}
