/*
 * Scrolls the first scrolling-text drawing among the content's descendants upward by one
 * configured step, as an undoable change. It mirrors the downward text command, differing only in
 * the sign of the step. A refused pan cancels the interaction, and a successful one ends it and
 * records the resulting change.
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
	public interface IScrollTextUpCommand : ICommand<IPresentationViewModel> { }

	[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IScrollTextUpCommand))]
	public class ScrollTextUpCommand : PresentationViewModelCommandBase, IScrollTextUpCommand
	{
		public ScrollTextUpCommand(ICommandContext commandContext) : base(commandContext)
		{
			this.DisplayName = "Scroll Text Upward";
		}

		protected override bool CanExecuteOverride(OblaRo.ViewModels.Presentation.IPresentationViewModel parameter, ICaseContext caseContext)
		{
			ScrollingTextDrawing? text = parameter?.Content.Descendants.OfType<ScrollingTextDrawing>().FirstOrDefault();
			// A missing drawing yields null, which fails the comparison with true just as a
			// drawing that forbids panning does.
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

			// The step is used unchanged here, so a step of 20 gives the vector (0, 20), where the
			// downward command uses (0, -20).
			float yScaleAmount = this.CommandContext.AppSettings.Presentation.TranscriptTextSettings.ScrollingTextStepSize;
			Vector vector = new Vector(0, yScaleAmount);

			PanTextInteraction interaction = text.BeginInteraction<PanTextInteraction>(viewModel.CanvasContext);
			// Cancelling instead of ending when Pan returns false leaves no change to record.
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
