/*
 * Steps each active pane of a split-screen layout back to the previous sibling of its L2 media, in
 * one display change. CanExecuteOverride needs a split layout and at least one pane whose L2 media
 * has DisplayOrder above 1. ExecuteOverride builds a replacement media list with one repository
 * read per L2 pane. It passes that list and the current split mode to ShowMediaSplitScreen and
 * records a single undo entry for the whole change.
 */
using OblaRo.Drawing;
using OblaRo.ViewModels.Presentation;
using OblaRo.Threading;
using ICommandContext = OblaRo.Services.ICommandContext;
using ICaseContext = OblaRo.Services.ICaseContext;
using OblaRo.Models;
using OblaRo.Collections;
using OblaRo.Data;

namespace OblaRo.Commands.Presentation;

public interface IShowPreviousL2MediaInAllPanesCommand : ICommand<IPresentationViewModel> { }

[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IShowPreviousL2MediaInAllPanesCommand))]
public class ShowPreviousL2MediaInAllPanesCommand : PresentationViewModelCommandBase, IShowPreviousL2MediaInAllPanesCommand
{
	public ShowPreviousL2MediaInAllPanesCommand(ICommandContext commandContext) : base(commandContext)
	{
		DisplayName = "Show Previous in All Panes";
		DisplayNameMultiLine = "Show Previous" + Str.Nl + "in All Panes";
	}

	protected override bool CanExecuteOverride(IPresentationViewModel? viewModel, ICaseContext caseContext)
	{
		// A null view model or media container disables the command.
		MediaContainer? mediaContainer = viewModel?.Content.MediaContainer;
		if (mediaContainer == null)
		{
			return false;
		}
		if (mediaContainer.SplitScreenMode == SplitScreenMode.NotSplit)
		{
			return false;
		}

		foreach (MediaPane mediaPane in mediaContainer.ActivePanes)
		{
			// One pane that can move back is enough to enable the command for all panes.
			if (mediaPane.ActiveMedia?.RecordSet.MediaRecord?.FindL2Media()?.DisplayOrder > 1)
			{
				return true;
			}
		}

		return false;
	}

	protected override async Task<CommandResult> ExecuteOverride(IPresentationViewModel? viewModel, ICaseContext caseContext, IExecutionStatus status)
	{
		Guard.IsNotNull(viewModel);
		SplitScreenMode splitScreenMode = viewModel!.Content.MediaContainer.SplitScreenMode;
		if (splitScreenMode == SplitScreenMode.NotSplit)
		{
			return CommandResult.Cancelled;
		}

		IReadOnlyArray<MediaPane> activePanes = viewModel.Content.MediaContainer.ActivePanes;
		// One entry per pane with media, in pane order, so the list lines up with the panes
		// passed to the split-screen display.
		List<IMediaRecord> previousMedia = [];
		// Set for any pane that holds L2 media, whether or not a previous sibling exists. The
		// command is cancelled only when no pane holds L2 media.
		bool anyAvailable = false;

		foreach (MediaPane pane in activePanes)
		{
			IMediaRecord? media = pane.ActiveMedia?.RecordSet.MediaRecord;
			IL2Media? l2 = media?.FindL2Media();
			if (l2 != null)
			{
				var previousSibling = await caseContext.Repository.Read(r => l2.GetPreviousSibling(r));
				// With no media-record sibling before it, the pane keeps its current media. media
				// is non-null here because l2 was found from it.
				previousMedia.Add((previousSibling as IMediaRecord) ?? media!);
				anyAvailable = true;
			}
			else if (media != null)
			{
				previousMedia.Add(media);
			}
		}

		if (!anyAvailable)
		{
			return CommandResult.Cancelled;
		}

		// Panes without L2 media keep their current media, so their position in the layout is
		// kept.
		CanvasChange canvasChange = await viewModel.Content.ShowMediaSplitScreen(previousMedia.AsReadOnlyArray(), splitScreenMode);
		// The command object itself, not a UserAction, is passed with the undo entry.
		viewModel.AddUndoAction(canvasChange, this);
		return CommandResult.Completed;
	}
}
