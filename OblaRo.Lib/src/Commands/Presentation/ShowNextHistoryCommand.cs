/*
 * Steps the presentation forward one entry in its history list and shows that record. HistoryIndex
 * marks the current entry, and -1 stands for the newest one. The index is moved only after
 * CanPublish approves the target record. The command then notifies the messenger, shows the media
 * through PresentationContent and adds an undo action on the presentation.
 */
using OblaRo.Extensions;
using OblaRo.Services;
using OblaRo.ViewModels.Presentation;
using System;
using System.Threading.Tasks;
using OblaRo.Threading;

namespace OblaRo.Commands.Presentation;

public interface IShowNextHistoryCommand : ICommand { }

[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IShowNextHistoryCommand))]
public class ShowNextHistoryCommand : CaseScopedCommand, IShowNextHistoryCommand
{
    public ShowNextHistoryCommand(ICommandContext commandContext) : base(commandContext)
    {
        DisplayName = "Go Forward in Presentation History";
        DisplayNameMultiLine = "Go Forward in" + Str.Nl + "Presentation History";
        Category = CommandCategory.Presentation;
    }

    protected override async Task<CommandResult> ExecuteOverride(ICaseContext caseContext, IExecutionStatus status)
    {
        var prez = CommandContext.NavigationService.Presentation;
        var history = prez.History.ReadOnly;
        var historyIndex = prez.HistoryIndex;
        // An index of -1 is treated as standing on the newest entry, which makes the next check
        // cancel.
        if (historyIndex == -1)
            historyIndex = history.Count - 1;
        // Nothing lies beyond the last entry. Example: with Count 3, index 2 cancels while index 1
        // proceeds, and an empty history always cancels.
        if (history.Count == 0 || historyIndex >= history.Count - 1)
            return CommandResult.Cancelled;

        // Clamping to Count - 2 before adding one keeps the result within 1..Count - 1. Example:
        // Count 3 and index 1 give 2, and any negative index clamps to 0 and lands on 1.
        historyIndex = historyIndex.Constrain(0, history.Count - 2) + 1;
        var record = history[historyIndex];
        // If publishing is refused, HistoryIndex stays unchanged and nothing is shown.
        if (!await prez.CanPublish(record))
            return CommandResult.Cancelled;

        prez.HistoryIndex = historyIndex;
        CommandContext.Messenger.Notify($"Show Next in History '{record.Barcode}'");
        var change = await prez.PresentationContent.ShowMedia(record);
        prez.AddUndoAction(change, new UserAction($"Show Next in History '{record.Barcode}'"));

        return CommandResult.Completed;
    }
}
