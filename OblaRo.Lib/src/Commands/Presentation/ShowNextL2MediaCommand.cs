/*
 * Advances the presentation one step along three paths in priority order. First it queues the next
 * scrolling-text scene group. Next, when a scene's media is on the active script canvas, it hands
 * off to the ShowNextScene command. Otherwise it shows the next L2 media: an L1's first child, or
 * else the L2's next sibling. CanExecuteOverride mirrors this order with HasNextSiblingProbably
 * checks, while ExecuteOverride reads exact siblings from the repository. Both media paths add an
 * undo action after showing.
 */
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Transcripts;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Presentation;
using System.Threading.Tasks;
using OblaRo.Threading;
using OblaRo.Drawing.Animation;
using OblaRo.Drawing;

namespace OblaRo.Commands.Presentation;

public interface IShowNextL2MediaCommand : ICommand<IPresentationViewModel> { }

[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IShowNextL2MediaCommand))]
public class ShowNextL2MediaCommand : PresentationViewModelCommandBase, IShowNextL2MediaCommand
{
    public ShowNextL2MediaCommand(ITranscriptToolkit transcriptToolkit, ICommandContext commandContext) : base(commandContext)
    {
        DisplayName = "Show Next";
        TranscriptToolkit = transcriptToolkit;
    }

    protected override bool CanExecuteOverride(IPresentationViewModel? viewModel, ICaseContext caseContext)
    {
        // Check for scrolling text scene to queue.
        if (TryGetScrollingTextScenes(viewModel, out _, out _, out _, out var nextSceneRecord) && nextSceneRecord is not null)
            return true;

        // Now check if the current media can advance.
        var activeRecord = GetActiveMediaRecord(viewModel);
        var l2 = activeRecord.MediaRecord!.FindL2Media();
        if (activeRecord.SceneRecord is ISceneRecord mediaScene
            // Only if the scene's media is active.
            && viewModel?.Content?.ActiveCanvas is ScriptCanvas scriptCanvas)
        {
            var media = activeRecord.MediaRecord!.FindL2Media();
            // Only a Page counts as having a next sibling, and this check uses the probable test
            // rather than a repository read.
            bool hasNextSibling = media is Page page && page.HasNextSiblingProbably();
            // Media and timeline scenes always defer to the scene's own next sibling. A
            // designation scene defers only once its page has no next sibling; otherwise control
            // falls through to the media checks below.
            if (mediaScene is MediaScene || mediaScene is TimelineScene || (mediaScene is DesignationScene && !hasNextSibling))
                return mediaScene.HasNextSiblingProbably();
        }

        // The media can only advance if the current one exists.
        if (l2 is IL1Media l1)
            return l1.ChildCount > 0;
        else if (l2 is IMediaRecord mediaRecord)
            return mediaRecord.FindL2Media().HasNextSiblingProbably();
        // A record that is neither an L1 nor a media record leaves nothing to advance to.
        return false;
    }

    protected override async Task<CommandResult> ExecuteOverride(IPresentationViewModel? viewModel, ICaseContext caseContext, IExecutionStatus status)
    {
        // Check for scrolling text scene first.
        if (TryGetScrollingTextScenes(viewModel, out _, out _, out _, out var nextScene) && nextScene is not null)
        {
            // The scene's auto-advance group is read inside a repository read and then published
            // as scrolling text. No undo action is added on this path.
            var nextSceneGroup = await caseContext.Repository.Read(r => nextScene.GetAutoAdvanceGroup(r));
            await PublishScrollingText(nextSceneGroup);
            return CommandResult.Completed;
        }

        var recordset = GetActiveMediaRecord(viewModel);
        var record = recordset.MediaRecord!.FindL2Media();
        if (recordset.SceneRecord is ISceneRecord mediaScene
            // Only if the scene's media is active.
            && viewModel?.Content?.ActiveCanvas is IScriptCanvas scriptCanvas)
        {
            var media = recordset.MediaRecord!.FindL2Media();
            // Unlike CanExecuteOverride, the sibling test here reads the repository.
            bool hasNextSibling = media is Page page && await caseContext.Repository.Read(r => page.HasNextSibling(r));
            if (mediaScene is MediaScene || mediaScene is TimelineScene || (mediaScene is DesignationScene && !hasNextSibling))
            {
                // Scene advancing is delegated to ShowNextScene with the same view model, and its
                // result is not inspected.
                await CommandContext.CommandManager.Commands.Presentation.ShowNextScene.Execute(viewModel);
                return CommandResult.Completed;
            }
        }

        // An L1 with children shows its child at index 0. An L1 without children reaches the
        // sibling branch only if it is also an IMediaRecord.
        if (record is IL1Media l1 && l1.ChildCount > 0)
        {
            var nextMedia = await caseContext.Repository.Read(r => l1.GetChildAt(0, r));
            var change = await ShowMedia(nextMedia as IMediaRecord, viewModel);
            // This branch passes the command itself as the undo description, unlike the sibling
            // branch, which builds a UserAction with type label and barcode.
            viewModel!.AddUndoAction(change, this);
        }
        else if (record is IMediaRecord mediaRecord && mediaRecord.FindL2Media() is IL2Media l2)
        {
            var next = await caseContext.Repository.Read(r => l2.GetNextSibling(r));
            // When there is no next sibling, nothing is shown, yet the command still returns
            // Completed.
            if (next is IMediaRecord nextMedia)
            {
                var change = await ShowMedia(nextMedia, viewModel);
                viewModel!.AddUndoAction(change, new UserAction($"Show Next {nextMedia.MediaType.GetLabel()} '{nextMedia.Barcode}'"));
            }
        }

        return CommandResult.Completed;
    }

    private ITranscriptToolkit TranscriptToolkit { get; }
}
