/*
 * Opens the user workspace folder in the system file manager by handing its path to the
 * OpenInFilesystem command, without needing a valid license. The command parameter is not used.
 */
using OblaRo.Threading;
using ICommandContext = OblaRo.Services.ICommandContext;
namespace OblaRo.Commands;

public interface IOpenLocalWorkspaceFolderCommand : ICommand<object> { }

[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IOpenLocalWorkspaceFolderCommand))]
public class OpenLocalWorkspaceFolderCommand : Command<object>, IOpenLocalWorkspaceFolderCommand
{
    public OpenLocalWorkspaceFolderCommand(ICommandContext commandContext)
        : base(commandContext)
    {
        DisplayName = "Open Workspace Folder";
        ExecutionRequires.ValidLicense = false;
    }

    protected override async Task<CommandResult> ExecuteOverride(object param, IExecutionStatus status)
    {
        var path = CommandContext.FileManager.Paths.UserWorkspaceFolder;

        // The folder is created first, so it can be opened even before any workspace has been
        // saved.
        CommandContext.FileManager.EnsureFolder(path);

        // Its result is ignored, so this command reports Completed whatever the file-system
        // command returns.
        await CommandContext.CommandManager.Commands.OpenInFilesystem.Execute(path);
        return CommandResult.Completed;
    }
}
