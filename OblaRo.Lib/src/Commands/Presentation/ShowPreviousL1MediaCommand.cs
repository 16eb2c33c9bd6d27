/*
 * Moves the presentation to the level-one media that comes before the active one, among all
 * records of the same media type sorted by L1 barcode ascending, and wraps from the first to the
 * last. The active record set gives the L1 media, the sorted list is read through the repository,
 * and the chosen record is shown with an undo entry.
 */
using OblaRo.Data;
using OblaRo.ViewModels.Presentation;
using OblaRo.Threading;
using ICommandContext = OblaRo.Services.ICommandContext;
using ICaseContext = OblaRo.Services.ICaseContext;
using OblaRo.Models;
using OblaRo.Drawing;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Services;

namespace OblaRo.Commands.Presentation;

public interface IShowPreviousL1MediaCommand : ICommand<IPresentationViewModel> { }

[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IShowPreviousL1MediaCommand))]
public class ShowPreviousL1MediaCommand : PresentationViewModelCommandBase, IShowPreviousL1MediaCommand
{
	public ShowPreviousL1MediaCommand(ICommandContext commandContext) : base(commandContext)
	{
		DisplayName = "Show Previous ID";
		IsLongRunning = true;
	}

	protected override async Task<CommandResult> ExecuteOverride(IPresentationViewModel viewModel, ICaseContext caseContext, IExecutionStatus status)
	{
		MediaRecordSet recordset = GetActiveMediaRecord(viewModel);

		IL1Media? l1Media = recordset.MediaRecord?.FindL1Media();
		if (l1Media == null)
		{
			return CommandResult.Cancelled;
		}
		status.Message = "Finding previous ID...";

		RecordRange range = new()

		{
			Filter = new MediaTypeInFilter(l1Media.MediaType),
			Order = RecordOrder.ByL1Barcode(descending: false),
			IsLongRunning = true
		};

		// The repository read is given 90% of the status progress range.
		IReadOnlyArray<IL1Media> l1Medias = await caseContext.Repository.Read(async r => await r.Select<IL1Media>(range, status: status.ToRange(0.9f)));
		if (l1Medias.Count == 0)
		{
			return CommandResult.Cancelled;
		}

		// An active record that is not found gives -1, which Constrain raises to 0, so the step
		// below wraps to the last record.
		int index = l1Medias.IndexOfEquivalent(l1Media).Constrain(0, l1Medias.Count - 1);
		// In C# the remainder keeps the dividend's sign, so index 0 gives -1, which the check
		// below turns into Count - 1. With 5 records, index 3 gives 2.
		int previousIndex = (index - 1) % l1Medias.Count;
		if (previousIndex < 0)
		{
			previousIndex = l1Medias.Count - 1;
		}
		IL1Media previousL1 = l1Medias[previousIndex];

		CanvasChange canvasChange = await ShowMedia(previousL1, viewModel);
		viewModel?.AddUndoAction(canvasChange, new UserAction($"Show Previous ID '{previousL1.Barcode}'"));

		return CommandResult.Completed;
	}
}
