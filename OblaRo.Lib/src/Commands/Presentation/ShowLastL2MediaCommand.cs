/*
 * Shows the last child of the active media's L1 record and records the change for undo.
 * CanExecuteOverride only asks the referring record's L2 media whether it probably has a next
 * sibling. ExecuteOverride instead loads the L1's children from the case repository and picks the
 * last one, so the two methods test different conditions.
 */
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Presentation;
using System;
using System.Linq;
using System.Threading.Tasks;
using OblaRo.Threading;
using OblaRo.Drawing;

namespace OblaRo.Commands.Presentation;

public interface IShowLastL2MediaCommand : ICommand<IPresentationViewModel> { }

[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IShowLastL2MediaCommand))]
public class ShowLastL2MediaCommand : PresentationViewModelCommandBase, IShowLastL2MediaCommand
{
    public ShowLastL2MediaCommand(ICommandContext commandContext) : base(commandContext)
    {
        DisplayName = "Show Last";
    }

    protected override bool CanExecuteOverride(IPresentationViewModel? viewModel, ICaseContext caseContext)
    {
        // Any null link in the chain yields null, which the == true comparison turns into false,
        // so the command is disabled.
        return viewModel?.Content.ActivePane?.ActiveMedia?.RecordSet.ReferringRecord?.FindL2Media().HasNextSiblingProbably() == true;
    }

    protected override async Task<CommandResult> ExecuteOverride(IPresentationViewModel? viewModel, ICaseContext caseContext, IExecutionStatus status)
    {
        var referringRecord = viewModel?.Content.ActivePane?.ActiveMedia?.RecordSet.ReferringRecord;
        // A missing pane, media or referring record cancels before anything is shown or added to
        // undo.
        if (referringRecord == null)
            return CommandResult.Cancelled;

        // An L1 with ChildCount 0 skips loading entirely, and the command still returns Completed
        // with no change.
        if (referringRecord.FindL1Media() is IL1Media l1 && l1.ChildCount > 0)
        {
            // Children are loaded from the case repository before the list is read. LastOrDefault
            // then gives null for an empty list, which the pattern match skips.
            await l1.LoadChildren(caseContext.Repository);
            if (l1.Children.ReadOnly.LastOrDefault() is IMediaRecord mediaRecord)
            {
                var change = await ShowMedia(mediaRecord, viewModel);
                // viewModel cannot be null here, because a null view model would have made
                // referringRecord null and cancelled above.
                viewModel!.AddUndoAction(change, new UserAction($"Show Last {mediaRecord.MediaType.GetLabel()} '{mediaRecord.Barcode}'"));
            }
        }

        return CommandResult.Completed;
    }
}
