/*
 * Scrolls the first scrolling-text drawing among the content's descendants downward by one
 * configured step, as an undoable change. Availability and execution repeat the same lookup, and
 * both require the drawing to allow user panning. The pan is tried inside an interaction: a
 * refused pan cancels it, and a successful one ends it and records the resulting change.
 */
using OblaRo.Models;
using OblaRo.Drawing;
using OblaRo.Services;
using OblaRo.Spatial;
using OblaRo.Threading;
using System.Threading.Tasks;
using System.Linq;
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Commands.Presentation
{
	public interface IScrollTextDownCommand : ICommand<IPresentationViewModel> { }

	[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IScrollTextDownCommand))]
	public class ScrollTextDownCommand : PresentationViewModelCommandBase, IScrollTextDownCommand
	{
		public ScrollTextDownCommand(ICommandContext commandContext) : base(commandContext)
		{
			this.DisplayName = "Scroll Text Downward";
		}

		protected override bool CanExecuteOverride(OblaRo.ViewModels.Presentation.IPresentationViewModel parameter, ICaseContext caseContext)
		{
			ScrollingTextDrawing? text = parameter?.Content.Descendants.OfType<ScrollingTextDrawing>().FirstOrDefault();
			// Comparing with true treats a missing drawing (null) the same as one that forbids
			// panning.
			if (text?.CanUserPan != true) {
				return false;
			}

			return true;
		}

		protected override Task<CommandResult> ExecuteOverride(OblaRo.ViewModels.Presentation.IPresentationViewModel viewModel, ICaseContext caseContext, IExecutionStatus status)
		{
			ScrollingTextDrawing? text = viewModel?.Content.Descendants.OfType<ScrollingTextDrawing>().FirstOrDefault();
			// The view model check guards the later CanvasContext and AddUndoAction calls against
			// null.
			if (text?.CanUserPan != true || viewModel is null) {
				return Task.FromResult(CommandResult.Cancelled);
			}

			// Negating the configured step gives this command's downward direction, so a step of
			// 20 becomes the vector (0, -20).
			float yScaleAmount = this.CommandContext.AppSettings.Presentation.TranscriptTextSettings.ScrollingTextStepSize * -1;
			Vector vector = new Vector(0, yScaleAmount);

			PanTextInteraction interaction = text.BeginInteraction<PanTextInteraction>(viewModel.CanvasContext);
			// The vector is passed by reference, so Pan may adjust it. A false return cancels the
			// interaction instead of ending it, which means no undo entry is recorded.
			if (!interaction.Pan(ref vector)) {
				interaction.Cancel();
				return Task.FromResult(CommandResult.Cancelled);
			}

			CanvasChange canvasChange = interaction.End();
			viewModel.AddUndoAction(canvasChange, this);

			return Task.FromResult(CommandResult.Completed);
		}
	}
}
