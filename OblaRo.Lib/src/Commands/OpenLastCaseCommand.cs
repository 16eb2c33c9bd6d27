/*
 * Reopens the most recent case by passing the first entry of the recent case list to the OpenCase
 * command. The command is enabled only while that list has entries. Every change to the list
 * invalidates the command so its enabled state follows.
 */
using OblaRo.Threading;
using OblaRo.Collections;
using OblaRo.Extensions;
using ICommandContext = OblaRo.Services.ICommandContext;

namespace OblaRo.Commands;

public interface IOpenLastCaseCommand : ICommand { }

[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IOpenLastCaseCommand))]
public class OpenLastCaseCommand : Command, IOpenLastCaseCommand
{
    public OpenLastCaseCommand(ICommandContext commandContext)
        : base(commandContext)
    {
        DisplayName = "Open Last Case";

        CommandContext.AppSettings.General.RecentCasePaths.ItemsChanged += HandleRecentCasePathsChanged;
    }

    protected override bool CanExecuteOverride()
    {
        return CommandContext.AppSettings.General.RecentCasePaths.Any();
    }

    protected override async Task<CommandResult> ExecuteOverride(IExecutionStatus status)
    {
        // The first entry is treated as the last opened case. An empty list cancels.
        string? casePath = CommandContext.AppSettings.General.RecentCasePaths.ReadOnly.FirstOrDefault();
        if (casePath == null)
        {
            return CommandResult.Cancelled;
        }

        // The open result is discarded, so this reports Completed even if opening fails.
        _ = await CommandContext.CommandManager.Commands.OpenCase.Execute(casePath);
        return CommandResult.Completed;
    }

    private void HandleRecentCasePathsChanged(object? sender, CollectionChangeEventArgs<string> e)
    {
        // Invalidation is dispatched to the main thread, and a faulted dispatch is logged instead
        // of being observed here.
        _ = CommandContext.MainThreadDispatcher.InvokeAsync(Invalidate).HandleFaulted(LogAspect.Tasks_BackgroundOperation);
    }
}
