/*
 * Opens the file browser docked at the bottom. When the file manager reports the given path as an
 * existing file or folder, the tree is expanded to that path and the items found are selected. Any
 * other path goes through the base command, which shows a new browser without expanding or
 * selecting anything.
 */
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Threading;
using OblaRo.ViewModels;
using ICommandContext = OblaRo.Services.ICommandContext;

namespace OblaRo.Commands;

/******************************************************************************/
public interface IShowFileBrowserViewCommand : ICommand<string> { }

[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IShowFileBrowserViewCommand))]
public class ShowFileBrowserViewCommand
    : ShowDockableViewCommandBase<string, IFileBrowserViewModel>, IShowFileBrowserViewCommand
{
    /**************************************************************************/
    public ShowFileBrowserViewCommand(
        Func<IFileBrowserViewModel> fileBrowserModel,
        ICommandContext commandContext)
        : base(fileBrowserModel, commandContext)
    {
        // A second copy of the factory is kept here because the base class holds its own privately
        // and its execute path does not return the view model it creates.
        _fileBrowserModel = fileBrowserModel;
        DisplayName = "Show File Browser";
    }

    /**************************************************************************/
    protected override async Task<CommandResult> ExecuteOverride(
        string? path,
        IExecutionStatus status)
    {
        // A path that is neither an existing file nor folder falls back to just opening the
        // browser.
        if (!IsValidPath(path))
            return await base.ExecuteOverride(path, status);

        // This view model must be built here so the same instance that is shown can then be
        // expanded and given a selection.
        var vm = _fileBrowserModel();
        CommandContext.NavigationService.Show(vm, DockPosition.DockedBottom)
            .HandleFaulted(LogAspect.Tasks_BackgroundOperation);

        // Expands the tree down to the path and selects the items found, skipping nulls.
        var selection = await vm.TreeRoot.ExpandPath(path);
        // Selection is set only after ExpandPath finishes and uses its result.
        vm.TreeItems.SetSelection(selection.AsReadOnlyArrayOfWhereNotNull());
        return CommandResult.Completed;
    }

    /**************************************************************************/
    private bool IsValidPath(string? path)
    {
        return CommandContext.FileManager.IsFile(path) ||
               CommandContext.FileManager.IsFolder(path);
    }

    private readonly Func<IFileBrowserViewModel> _fileBrowserModel;
}
