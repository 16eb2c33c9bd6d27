/*
 * Splits the presentation canvas into side-by-side panes and loads the page following the current
 * one into the second pane. It is available only when a pane is active and its media resolves to a
 * Page. Execution reads the next sibling from the case repository, sets vertical split mode,
 * activates the other pane and shows the record there. Unlike the horizontal variant, it leaves
 * the current media's layout as it is. Every change is merged into a single undo action.
 */
using System.Linq;
using System.Threading.Tasks;
using OblaRo.Data;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Commands.Presentation;

public interface ILayoutSplitVerticalWithNextPageCommand : ICommand<IPresentationViewModel> { }

[ServiceRegistration(ServiceInstanceScope.SingleInstance,
    typeof(ILayoutSplitVerticalWithNextPageCommand))]
public class LayoutSplitVerticalWithNextPageCommand : PresentationViewModelCommandBase, ILayoutSplitVerticalWithNextPageCommand
{
    public LayoutSplitVerticalWithNextPageCommand(
        ICommandContext commandContext) : base(commandContext)
    {
        DisplayName = "Split Vertical w/ Next Page";
        DisplayNameMultiLine = $"Split Vertical{Str.Nl}w/ Next Page";
    }

    protected override bool CanExecuteOverride(IPresentationViewModel viewModel,
        ICaseContext caseContext)
    {
        var activePane = viewModel?.ActiveCanvas?.MediaContainer?.ActivePanes.FirstOrDefault();

        if (activePane == null)
            return false;

        var mediaSourceRecord = GetActiveMediaRecord(viewModel).MediaSourceRecord;

        // FindL2Media must yield a Page; a null source record or any other media type disables the
        // command.
        return mediaSourceRecord?.FindL2Media() is Page;
    }

    protected override async Task<CommandResult> ExecuteOverride(IPresentationViewModel viewModel,
        ICaseContext caseContext, IExecutionStatus status)
    {
        if (viewModel == null)
            return CommandResult.Cancelled;

        var activeCanvas = viewModel.ActiveCanvas;
        var activePane = activeCanvas?.ActivePane;

        var mediaRecordSet = GetActiveMediaRecord(viewModel);
        var currentPage = mediaRecordSet.MediaSourceRecord?.FindL2Media() as Page;

        if (currentPage == null)
            return CommandResult.Cancelled;

        IMediaRecord newMediaRecord = null;
        IChildRecord child = currentPage;

        if (child != null)
            newMediaRecord = (IMediaRecord)await caseContext.Repository.Read(child.GetNextSibling);

        viewModel.IsPaneContentLocked = false;

        // Without a media container no split happens and the change is None, yet an undo action is
        // still recorded below.
        var changeSplitScreen =
            viewModel.Content.MediaContainer?.SetSplitScreenMode(SplitScreenMode.SplitVertical) ??
            CanvasChange.None;

        // Takes the first active pane other than the current pane, as the horizontal command does;
        // with fewer than two panes this gives null and nothing is loaded.
        var newPane = activeCanvas?.MediaContainer?.ActivePanes.FirstOrDefault(p => p != activePane);

        // The pane must be activated first, because ShowMedia is given no pane.
        if (newMediaRecord != null && activeCanvas?.MediaContainer?.TrySetActivePane(newPane) == true)
        {
            var canvasChange =
                await viewModel.Content.ShowMedia(newMediaRecord, true);

            changeSplitScreen = CanvasChange.Create(changeSplitScreen, canvasChange);
        }

        // The mode change and any media load are combined, so one undo restores both.
        viewModel.AddUndoAction(changeSplitScreen, this);

        return CommandResult.Completed;
    }
}
