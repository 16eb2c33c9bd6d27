/*
 * Reloads the open case by releasing its hold and running the open-case command on the same
 * folder. The command is unavailable while a presentation is running.
 */
using CommunityToolkit.Mvvm.Messaging;
using OblaRo.Models;
using OblaRo.Threading;
using ICommandContext = OblaRo.Services.ICommandContext;

namespace OblaRo.Commands
{
    public interface IRefreshCaseCommand : ICommand { }

    [ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IRefreshCaseCommand))]
    public class RefreshCaseCommand : Command, IRefreshCaseCommand
    {
        public RefreshCaseCommand(ICommandContext commandContext) : base(commandContext)
        {
            DisplayName = "Reload Case";
        }

        protected override bool CanExecuteOverride()
        {
            return !CommandContext.NavigationService.Presentation.IsPresenting;
        }

        protected override async Task<CommandResult> ExecuteOverride(IExecutionStatus status)
        {
            //Defer to the open case
            if (!CommandContext.Case.TryHold(out var caseContext))
            {
                return CommandResult.Cancelled;
            }

            //Release the hold so the open command
            //can get exclusive access to save and close
            var caseFolder = caseContext.CasePaths.CaseFolder;
            caseContext.Dispose();


            //Forward
            await CommandContext.CommandManager.Commands.OpenCase.Execute(caseFolder);

            return CommandResult.Completed;
        }
    }
}
