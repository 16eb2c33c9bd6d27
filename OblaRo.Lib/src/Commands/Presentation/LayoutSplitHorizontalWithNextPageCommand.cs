/*
 * Splits the presentation canvas into top and bottom panes and loads the page that follows the
 * current one into the second pane. CanExecuteOverride allows this only when a pane is active and
 * its media resolves to a Page. ExecuteOverride reads the next sibling from the case repository,
 * sets the split mode, may reposition the current media, makes the other pane active and shows the
 * new record there, merging every canvas change into one undo action.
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
using Fit = OblaRo.Graphics.Layout.Fit;
using HorizontalAlign = OblaRo.Graphics.Layout.HorizontalAlign;
using VerticalAlign = OblaRo.Graphics.Layout.VerticalAlign;

namespace OblaRo.Commands.Presentation;

public interface ILayoutSplitHorizontalWithNextPageCommand : ICommand<IPresentationViewModel> { }

[ServiceRegistration(ServiceInstanceScope.SingleInstance,
    typeof(ILayoutSplitHorizontalWithNextPageCommand))]
public class LayoutSplitHorizontalWithNextPageCommand : PresentationViewModelCommandBase, ILayoutSplitHorizontalWithNextPageCommand
{
    public LayoutSplitHorizontalWithNextPageCommand(
        ICommandContext commandContext) : base(commandContext)
    {
        DisplayName = "Split Horizontal w/ Next Page";
        DisplayNameMultiLine = $"Split Horizontal{Str.Nl}w/ Next Page";
    }

    protected override bool CanExecuteOverride(IPresentationViewModel viewModel,
        ICaseContext caseContext)
    {
        var activePane = viewModel?.ActiveCanvas?.MediaContainer?.ActivePanes.FirstOrDefault();

        if (activePane == null)
            return false;

        // The command is enabled only when the active media record resolves through FindL2Media to
        // a Page; other media, or a missing source record, disables it.
        var mediaSourceRecord = GetActiveMediaRecord(viewModel).MediaSourceRecord;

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

        var changeSplitScreen = viewModel.Content.MediaContainer?.SetSplitScreenMode(SplitScreenMode.SplitHorizontal) ?? CanvasChange.None;

        var activeMedia = activePane?.ActiveMedia;

        // Only a scaled, full-width, top-aligned view whose fit range is at the top is moved to
        // show its full width at the bottom, and that move is merged into the same change.
        if (activeMedia?.Layout is FitLayout { Fit: Fit.Scaled, FitRange.IsAtTop: true, HorizontalAlign: HorizontalAlign.Fit, VerticalAlign: VerticalAlign.Top })
            changeSplitScreen = CanvasChange.Create(changeSplitScreen,
                FitLayout.ShowFullWidthAtBottom(activeMedia));

        var newPane = activeCanvas?.MediaContainer?.ActivePanes.Where(p => p != activePane)
            .Take(1).SingleOrDefault();

        // ShowMedia takes no pane, so the other pane must become active first; if that fails,
        // nothing is loaded.
        if (newMediaRecord != null && activeCanvas?.MediaContainer?.TrySetActivePane(newPane) == true)
        {
            var canvasChange =
                await viewModel.Content.ShowMedia(newMediaRecord, true);

            changeSplitScreen = CanvasChange.Create(changeSplitScreen, canvasChange);
        }

        // The undo action is recorded even when no page was loaded, so one undo reverts the split,
        // any layout move and the load together.
        viewModel.AddUndoAction(changeSplitScreen, this);

        return CommandResult.Completed;
    }
}
