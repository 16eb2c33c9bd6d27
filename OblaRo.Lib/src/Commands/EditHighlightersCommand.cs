/*
 * Opens the designation highlighter editor as a dialog for the current case and reports success
 * through the messenger.
 */
using System;
using System.Threading.Tasks;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.ViewModels.Designations;

namespace OblaRo.Commands
{
    public interface IEditHighlightersCommand : ICommand { }

    [ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IEditHighlightersCommand))]
    public class EditHighlightersCommand : CaseScopedCommand, IEditHighlightersCommand
    {
        private readonly Func<ICaseContext, IEditHighlightersViewModel> _editHighlightersFactory;

        public EditHighlightersCommand(
            Func<ICaseContext, IEditHighlightersViewModel> editHighlightersFactory,
            ICommandContext commandContext)
            : base(commandContext)
        {
            _editHighlightersFactory = editHighlightersFactory;
            DisplayName = "Edit Designation Highlighters";
            DisplayNameMultiLine = "Edit Designation" + Str.Nl + "Highlighters";
        }

        protected override async Task<CommandResult> ExecuteOverride(ICaseContext caseContext, IExecutionStatus status)
        {
            // The factory is called on every execution, so each run gets a fresh view model bound
            // to that case's context.
            var editHighlightersVM = _editHighlightersFactory(caseContext);            

            var result = await editHighlightersVM.ShowDialog();

            // Any dialog result other than Yes returns Cancelled without posting a notification.
            if (result != DialogResult.Yes)
            {
                return CommandResult.Cancelled;
            }

            CommandContext.Messenger.Notify("Updated highlighters.");

            return CommandResult.Completed;
        }
    }
}
