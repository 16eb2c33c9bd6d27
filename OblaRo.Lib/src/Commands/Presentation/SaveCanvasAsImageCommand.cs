/*
 * Exports the presentation canvas to one PNG file the user picks. After a path is chosen, the
 * minimum vertical resolution setting is raised to the capture resolution and every descendant
 * media drawing reloads its source. The renderer then writes the file, and the old setting is put
 * back. A notification finally reports the path, worded by whether the view model is the viewer.
 */
using System.Linq;
using System.Threading.Tasks;
using OblaRo.Drawing;
using OblaRo.IO;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Commands.Presentation;

public interface ISaveCanvasAsImageCommand : ICommand<IPresentationViewModel> { }

[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(ISaveCanvasAsImageCommand))]
public class SaveCanvasAsImageCommand : PresentationViewModelCommandBase, ISaveCanvasAsImageCommand
{
    public SaveCanvasAsImageCommand(ICommandContext commandContext)
        : base(commandContext)
    {
        DisplayName = "Save Presentation as Image";
        Category = CommandCategory.Presentation;
        IsLongRunning = true;
    }

    /// <summary>
    /// Execution is always offered here, because ExecuteOverride itself cancels when there is no
    /// view model or renderer.
    /// </summary>
    protected override bool CanExecuteOverride(
        IPresentationViewModel viewModel,
        ICaseContext caseContext
    )
    {
        return true;
    }

    protected override async Task<CommandResult> ExecuteOverride(
        IPresentationViewModel viewModel,
        ICaseContext caseContext,
        IExecutionStatus status
    )
    {
        var renderer = viewModel?.Content?.Renderer;
        if (renderer == null || viewModel == null)
            return CommandResult.Cancelled;
        // The filter offers only the .png extension, so the saved file is meant to be a PNG image.
        var fileFilter = new FileFilter("PNG file", ".png");
        var result = await CommandContext.NavigationService.ShowSaveFileDialog(
            fileFilter,
            title: "Save Image As"
        );
        // Cancelling the dialog or picking several paths still returns Completed without saving.
        if (result.Result && result.Paths.Count == 1)
        {
            // The drawings are collected once here and reloaded together below, so their loads run
            // in parallel.
            var media = viewModel.Content.DescendantMediaDrawings;
            var rez = CommandContext.AppSettings.Presentation.CaptureVerticalResolution;
            var originalRez = CommandContext.AppSettings.Presentation.MinVerticalResolution;
            // The minimum resolution is raised to capture resolution so sources reload sharp
            // enough for the export.
            CommandContext.AppSettings.Presentation.MinVerticalResolution = rez;
            try
            {
                // The pause gives the setting change time to take effect before sources reload.
                await Task.Delay(500);
                // The status cancellation token is passed to each load, so cancelling the command
                // stops pending reloads before anything is rendered.
                await Task.WhenAll(
                    media.Select(m => m.LoadSource(viewModel.PresentationContext, status.CancellationToken))
                );
                // The capture resolution that drove the reload is also passed to the renderer.
                await renderer.SaveToFile(
                    result.Paths[0],
                    rez
                );
            }
            finally
            {
                // The original resolution is restored whether loading and saving succeed or fail.
                CommandContext.AppSettings.Presentation.MinVerticalResolution = originalRez;
            }
            // The view model is compared with the navigation service's viewer only to choose the
            // notification text.
            if (viewModel == CommandContext.NavigationService.Presentation.Viewer)
            {
                CommandContext.Messenger.Notify(
                    "Saved viewer content: '" + result.Paths[0] + "'"
                );
            }
            else
            {
                CommandContext.Messenger.Notify(
                    "Saved presentation content: '" + result.Paths[0] + "'"
                );
            }
        }
        return CommandResult.Completed;
    }
}
