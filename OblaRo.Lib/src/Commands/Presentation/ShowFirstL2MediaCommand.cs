/*
 * Shows the first child of the active media's L1 media as one undoable change. Availability needs
 * active media whose L2 media has a display order above 1. Execution reads the L1 media's child at
 * index 0 through the repository, shows it through the base class, and labels the undo entry with
 * that child's media type label and barcode.
 */
using OblaRo.Models;
using OblaRo.ViewModels.Presentation;
using OblaRo.Services;
using OblaRo.Extensions;
using OblaRo.Threading;
using System.Threading.Tasks;
using OblaRo.Data;
using OblaRo.Drawing;

namespace OblaRo.Commands.Presentation
{
	public interface IShowFirstL2MediaCommand : ICommand<IPresentationViewModel> { }

	[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IShowFirstL2MediaCommand))]
	public class ShowFirstL2MediaCommand : PresentationViewModelCommandBase, IShowFirstL2MediaCommand
	{
		public ShowFirstL2MediaCommand(ICommandContext commandContext) : base(commandContext)
		{
			this.DisplayName = "Show First";
		}

		protected override bool CanExecuteOverride(IPresentationViewModel viewModel, ICaseContext caseContext)
		{
			IMediaRecord? media = viewModel?.Content.ActivePane?.ActiveMedia?.RecordSet.ReferringRecord;
			if (media is null) {
				return false;
			}

			// A null L2 media makes the lifted comparison false. An order of 1 or less disables
			// the command, and an order of 3 enables it.
			return media.FindL2Media()?.DisplayOrder > 1;
		}

		protected override async Task<CommandResult> ExecuteOverride(IPresentationViewModel viewModel, ICaseContext caseContext, IExecutionStatus status)
		{
			IMediaRecord? media = viewModel?.Content.ActivePane?.ActiveMedia?.RecordSet.ReferringRecord;
			if (media is null) {
				return CommandResult.Cancelled;
			}

			var l1 = media.FindL1Media();
			// A null L1 media, or one with no children, skips showing, yet the command still
			// reports completion.
			if (l1?.ChildCount > 0) {
				var l2Child = await caseContext.Repository.Read(r => l1.GetChildAt(0, r));
				// A child that is not a media record is skipped, and no undo entry is added for
				// it.
				if (l2Child is IMediaRecord l2) {
					var canvasChange = await this.ShowMedia(l2Child as IMediaRecord, viewModel);
					viewModel.AddUndoAction(canvasChange, new UserAction($"Show First {l2.MediaType.GetLabel()} '{l2.Barcode}'"));
				}
			}

			return CommandResult.Completed;
		}
	}
}
