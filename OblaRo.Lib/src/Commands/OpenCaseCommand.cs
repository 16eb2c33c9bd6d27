/*
 * Opens the case at a given folder path by delegating to the case service, which reports progress
 * on the status. Other commands, such as new case and open last case, run it by passing a path.
 */
using OblaRo.Threading;
using OblaRo.Properties;
using ICommandContext = OblaRo.Services.ICommandContext;

namespace OblaRo.Commands;

public interface IOpenCaseCommand : ICommand<string> { }

[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IOpenCaseCommand))]
public class OpenCaseCommand : Command<string>, IOpenCaseCommand
{
    public OpenCaseCommand(ICommandContext commandContext)
        : base(commandContext)
    {
        DisplayName = Resources.Case_OpenCase;

        // Marked to invalidate when the case changes, since opening one replaces the current case.
        InvalidatesWhen.CaseChanged = true;
        IsLongRunning = true;
    }

    protected override async Task<CommandResult> ExecuteOverride(string casePath, IExecutionStatus status)
    {
        await CommandContext.Case.OpenCase(casePath, status);
        return CommandResult.Completed;
    }
}
