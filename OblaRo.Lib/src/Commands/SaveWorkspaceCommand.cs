/*
 * Saves the current window layout as a workspace file, asking for a name when no path is given,
 * and refreshes the list of user workspaces afterwards.
 */
using OblaRo.Threading;
using System.Web;
using OblaRo.Properties;
using OblaRo.Services;
using OblaRo.ViewModels;

namespace OblaRo.Commands;

/******************************************************************************/
public interface ISaveWorkspaceCommand : ICommand<string> { }

[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(ISaveWorkspaceCommand))]
public class SaveWorkspaceCommand : Command<string>, ISaveWorkspaceCommand
{
    /**************************************************************************/
    public SaveWorkspaceCommand(
        Func<ITextPromptDialogViewModel> promptModel,
        ICommandContext commandContext)
        : base(commandContext)
    {
        _promptModel = promptModel;

        DisplayName = Resources.Workspace_SaveWorkspace;

        // Needs to work without a license
        ExecutionRequires.ValidLicense = false;
    }

    /**************************************************************************/
    protected override async Task<CommandResult> ExecuteOverride(
        string? path,
        IExecutionStatus status)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            var vm = _promptModel();

            vm.Prompt = "Workspace Name:";
            vm.DisplayName = "Save Workspace";

            if (await vm.ShowDialog() != DialogResult.Yes)
                return CommandResult.Cancelled;

            // The name is URL-encoded, so characters such as slashes and colons are escaped; "My
            // Work" becomes "My+Work.ocws" in the user workspace folder.
            var fileName = HttpUtility.UrlEncode(vm.Value) + ".ocws";
            var folder = CommandContext.FileManager.Paths.UserWorkspaceFolder;
            path = Path.Combine(folder, fileName);
        }

        // The target folder is created if needed before the layout is written.
        CommandContext.FileManager
            .EnsureFolder(Path.GetDirectoryName(path));

        // A failed save is logged and reported as cancelled, and the workspace list is not
        // refreshed.
        if (!await CommandContext.NavigationService
                .TrySaveLayout(path))
        {
            Log.Info("Unable to save workspace.", LogAspect.Workspaces);
            return CommandResult.Cancelled;
        }

        await CommandContext.NavigationService.RefreshUserWorkspaces();

        Log.Info($"Saved workspace to '{path}'", LogAspect.Workspaces);

        // The user sees only the file name, while the log above keeps the full path.
        var name = Path.GetFileName(path);
        CommandContext.Messenger.Notify($"Saved workspace to '{name}'");
        return CommandResult.Completed;
    }

    private readonly Func<ITextPromptDialogViewModel> _promptModel;
}
