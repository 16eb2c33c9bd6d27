/*
 * Loads a workspace layout file and saves it as the user's workspace. A workspace with a path is
 * looked up first in the user workspace folder and then in the app workspace folder. A missing
 * workspace or a blank path prompts with an open-file dialog instead. A file that is not found
 * produces a warning and a cancelled result. Any other failure also warns, and it is logged and
 * returned as handled.
 */
using OblaRo.Threading;
using OblaRo.IO;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Properties;

namespace OblaRo.Commands;

public interface IOpenWorkspaceCommand : ICommand<Workspace> { }

[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IOpenWorkspaceCommand))]
public class OpenWorkspaceCommand : Command<Workspace>, IOpenWorkspaceCommand
{
    public OpenWorkspaceCommand(ICommandContext commandContext)
        : base(commandContext)
    {
        DisplayName = Resources.Workspace_ShowWorkspace;
        ExecutionRequires.ValidLicense = false;

        IsLongRunning = true;
    }

    protected override async Task<CommandResult> ExecuteOverride(Workspace workspace, IExecutionStatus status)
    {
        // A null workspace is allowed and leads to the file dialog.
        string path = workspace?.Path;
        string fullPath;

        if (string.IsNullOrWhiteSpace(path))
        {
            var fileFilter = new FileFilter(Resources.Workspace_OblaRoWorkspace, new[] { Constants.FileExtensionWorkspace });
            var initialPath = CommandContext.FileManager.Paths.AppWorkspaceFolder;
            FileDialogResult result = await CommandContext.NavigationService.ShowOpenFileDialog(fileFilter, initialPath, Resources.Workspace_LoadWorkspace);
            if (!result.Result)
            {
                return CommandResult.Cancelled;
            }

            // Only the first selected file is used.
            fullPath = result.Paths.FirstOrDefault();
        }
        else
        {
            // The user folder takes precedence. The app folder is tried only when no file exists
            // at the user folder path, and its result is not checked until the try block.
            fullPath = Path.Combine(CommandContext.FileManager.Paths.UserWorkspaceFolder, path);
            if (!CommandContext.FileManager.IsFile(fullPath))
            {
                fullPath = Path.Combine(CommandContext.FileManager.Paths.AppWorkspaceFolder, path);
            }
        }

        try
        {
            if (!CommandContext.FileManager.IsFile(fullPath))
            {
                _ = await CommandContext.NavigationService.ShowWarningDialog(string.Format(Resources.Workspace_LoadWorkspace_ErrorNotFound, fullPath));
                return CommandResult.Cancelled;
            }

            // The workspace's own name is preferred, with the file name without extension as the
            // fallback for the status message.
            var name = workspace?.Name ?? Path.GetFileNameWithoutExtension(fullPath);
            status.Message = string.Format(Resources.Notification_LoadingWorkspace, name);

            // A layout that fails to load cancels without saving anything.
            if (fullPath == null || !await CommandContext.NavigationService.TryLoadLayout(fullPath))
            {
                return CommandResult.Cancelled;
            }

            await Task.Delay(100);
            // Only a successfully loaded layout is saved back as the user's workspace.
            await CommandContext.NavigationService.SaveUserWorkspace();
        }
        catch (FileNotFoundException)
        {
            _ = await CommandContext.NavigationService.ShowWarningDialog(string.Format(Resources.Workspace_LoadWorkspace_ErrorNotFound, fullPath));
            return CommandResult.Cancelled;
        }
        catch (Exception ex)
        {
            _ = await CommandContext.NavigationService.ShowWarningDialog(Resources.Workspace_LoadWorkspace_ErrorUnknown);
            Log.Handle(ex, LogAspect.Workspaces);
            return CommandResult.FromHandledException(ex);
        }

        return CommandResult.Completed;
    }
}
