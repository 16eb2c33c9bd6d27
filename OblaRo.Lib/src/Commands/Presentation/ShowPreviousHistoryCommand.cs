/*
 * Steps the presentation one entry back in its history of shown media and redisplays that record.
 * A history index of -1 means the end of the list. The index moves only after the target record is
 * confirmed publishable, and the redisplay is pushed as an undo action.
 */
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Commands.Presentation
{
    public interface IShowPreviousHistoryCommand : ICommand { }

    [ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IShowPreviousHistoryCommand))]
    public class ShowPreviousHistoryCommand : CaseScopedCommand, IShowPreviousHistoryCommand
    {
        public ShowPreviousHistoryCommand(ICommandContext commandContext)
            : base(commandContext)
        {
            DisplayName = "Go Back in Presentation History";
            DisplayNameMultiLine = "Go Back in" + Str.Nl + "Presentation History";
            Category = CommandCategory.Presentation;
        }

        protected override async Task<CommandResult> ExecuteOverride(ICaseContext caseContext, IExecutionStatus status)
        {
            IPresentationContext prez = CommandContext.NavigationService.Presentation;
            IReadOnlyArray<IMediaRecord> history = prez.History.ReadOnly;
            var index = prez.HistoryIndex;
            // Example: with five entries and index -1, the index becomes 4, stays within 1..4, and
            // steps back to 3, so history[3] is shown; an index of 0 is already at the start and
            // cancels.
            if (index == -1)
            {
                index = history.Count - 1;
            }

            if (history.Count == 0 || index <= 0)
            {
                return CommandResult.Cancelled;
            }

            index = index.Constrain(1, history.Count - 1) - 1;
            IMediaRecord record = history[index];
            // When the record cannot be published, the index is left untouched, so a retry starts
            // from the same place.
            if (!await prez.CanPublish(record))
            {
                return CommandResult.Cancelled;
            }

            prez.HistoryIndex = index;

            CommandContext.Messenger.Notify($"Show Previous in History '{record.Barcode}'");

            CanvasChange change = await prez.PresentationContent.ShowMedia(record);
            prez.AddUndoAction(change, new UserAction($"Show Previous in History '{record.Barcode}'"));
            return CommandResult.Completed;
        }
    }
}
