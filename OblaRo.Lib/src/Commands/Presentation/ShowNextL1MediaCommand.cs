/*
 * Moves the presenter to the next L1 record that has the same media type as the one behind the
 * active media, wrapping to the first after the last. It queries matching L1 records from the case
 * repository, ordered by L1 barcode. It then locates the active one by equivalence, steps one
 * forward, shows it and adds an undo action. Both the command and its record range are flagged
 * long running.
 */
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Presentation;
using System;
using System.Threading.Tasks;
using OblaRo.Threading;
using OblaRo.Drawing;

namespace OblaRo.Commands.Presentation;

public interface IShowNextL1MediaCommand : ICommand<IPresentationViewModel> { }

[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IShowNextL1MediaCommand))]
public class ShowNextL1MediaCommand : PresentationViewModelCommandBase, IShowNextL1MediaCommand
{
    public ShowNextL1MediaCommand(ICommandContext commandContext) : base(commandContext)
    {
        DisplayName = "Show Next ID";
        IsLongRunning = true;
    }

    protected override async Task<CommandResult> ExecuteOverride(IPresentationViewModel? viewModel, ICaseContext caseContext, IExecutionStatus status)
    {
        var activeRecord = GetActiveMediaRecord(viewModel);
        var activeL1 = activeRecord.MediaRecord?.FindL1Media();
        if (activeL1 == null)
            return CommandResult.Cancelled;

        status.Message = "Finding next ID...";
        // Filtering by the active L1's media type and ordering by L1 barcode define what "next"
        // means.
        var range = new RecordRange { Filter = new MediaTypeInFilter(activeL1.MediaType), Order = RecordOrder.ByL1Barcode(false), IsLongRunning = true };
        // The query reports its progress through a sub-range of the command's status derived with
        // 0.9f.
        var queryStatus = status.ToRange(0.9f);
        var l1s = await caseContext.Repository.Read(r => r.Select<IL1Media>(range, queryStatus));
        if (l1s.Count == 0)
            return CommandResult.Cancelled;

        // activeL1 is non-null here, so the index comes from IndexOfEquivalent. Clamping keeps it
        // within 0..Count - 1 before stepping. Example: with 4 records, index 3 becomes 4 and
        // wraps below, and a negative index becomes 0 and gives 1.
        var nextIdx = (activeL1 == null ? 0 : l1s.IndexOfEquivalent(activeL1)).Constrain(0, l1s.Count - 1) + 1;
        // Wraps past the end to the first record. With a single record, 0 + 1 = 1 wraps straight
        // back to index 0.
        if (nextIdx >= l1s.Count)
            nextIdx = 0;
        IL1Media nextL1 = l1s[nextIdx];
        var change = await ShowMedia(nextL1, viewModel);
        viewModel?.AddUndoAction(change, new UserAction($"Show Next ID '{nextL1.Barcode}'"));

        return CommandResult.Completed;
    }
}
