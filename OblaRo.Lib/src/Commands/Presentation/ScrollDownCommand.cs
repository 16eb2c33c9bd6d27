/*
 * Pans the active pane's media drawing to its bottom as one undoable canvas change. The pan runs
 * as an interaction begun on the drawing with the view model's canvas context. Ending the
 * interaction yields the change that goes to the view model's undo list.
 */
using OblaRo.Drawing;
using OblaRo.Services;
using OblaRo.Spatial;
using OblaRo.Threading;
using System.Threading.Tasks;
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Commands.Presentation
{
	public interface IScrollDownCommand : ICommand<IPresentationViewModel> { }

	[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IScrollDownCommand))]
	public class ScrollDownCommand : PresentationViewModelCommandBase, IScrollDownCommand
	{
		public ScrollDownCommand(ICommandContext commandContext) : base(commandContext)
		{
			this.DisplayName = "Scroll to Bottom";
		}

		protected override Task<CommandResult> ExecuteOverride(OblaRo.ViewModels.Presentation.IPresentationViewModel viewModel, ICaseContext caseContext, IExecutionStatus status)
		{
			MediaDrawing drawing = viewModel?.Content.ActivePane?.ActiveMedia;
			// With no view model, active pane or active media, the command cancels and leaves the
			// canvas untouched.
			if (drawing is null) {
				return Task.FromResult(CommandResult.Cancelled);
			}

			PanInteraction interaction = drawing.BeginInteraction<PanInteraction>(viewModel.CanvasContext);
			interaction.PanToBottom();

			// The interaction must be ended after the pan, because ending it produces the change
			// recorded for undo.
			CanvasChange canvasChange = interaction.End();
			viewModel.AddUndoAction(canvasChange, this);

			return Task.FromResult(CommandResult.Completed);
		}
	}
}
