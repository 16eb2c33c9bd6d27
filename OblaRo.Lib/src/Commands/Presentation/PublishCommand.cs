using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Drawing.Animation;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Designations;
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Commands.Presentation;

public interface IPublishCommand : ICommand<IPublishCommandParameter> { }

[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IPublishCommand))]
public class PublishCommand : RecordCommandBase<IPublishCommandParameter>, IPublishCommand
{
    #region Construction

    public PublishCommand(ICommandContext commandContext) : base(commandContext)
    {
        this.DisplayName = Properties.Resources.Presentation_Publish;
        this.Category = CommandCategory.Presentation;

        this.InvalidatesWhen.PresentationModeChanged = true;
    }

    #endregion


    #region Interface Implementations

    //
    // RecordCommandBase<IPublishCommandParameter>
    //

    protected override bool CanExecuteOverride(IPublishCommandParameter? param, ICaseContext caseContext)
    {
        // While on air the command is disabled, so nothing can replace live content.
        if (this.CommandContext.NavigationService.Presentation.IsPresentingOnAir)
        {
            return false;
        }

        // Calling with no parameters means that we're trying to publish a selected media.
        // Since it could be several kinds of records, we can't determine if it can
        // be published from here. Just allow the command until we actually do a publish.

        if (param is null || param.FindRecordsIfNone)
        {
            return true;
        }

        // Otherwise, we're allowed to publish a record set consisting of a single media

        var records = this.GetRecords<IMediaRecord>(param, true, false);

        // The parameter sets the allowed number of media records; a count outside that range falls
        // through to the native-file check.
        param.GetMinMaxCounts(out var minCount, out var maxCount);

        if (records.Count.IsBetween(minCount, maxCount))
        {
            return true;
        }

        // Or a native file

        var notebooks = this.GetRecords<Notebook>(param, false, true);

        if (notebooks.Count == 1 && notebooks[0].IsNative)
        {
            return true;
        }

        return false;
    }


    //
    // Command<IPublishCommandParameter>
    //

    protected override async Task<CommandResult> ExecuteOverride(IPublishCommandParameter? param, ICaseContext caseContext, IExecutionStatus status)
    {
        // Don't allow double publishes
        if (this.CommandContext.NavigationService.Presentation.IsPresentingOnAir)
        {
            return CommandResult.Cancelled;
        }


        // Set up the contexts

        var prez = this.CommandContext.NavigationService.Presentation;
        var presentationContent = prez.PresentationContent;

        var findRecordsIfNone = param?.FindRecordsIfNone ?? true;
        var publishSinglePaneAsFull = param?.PublishSinglePaneAsFull ?? false;

        // Resets the history position before new content is published.
        prez.HistoryIndex = -1;


        // If nothing is explicitly specified...

        if (findRecordsIfNone)
        {
            // If the transcript viewer is focused, publish the selection as a video

            if (this.CommandContext.NavigationService.HotkeyFocusedViewModel is ITranscriptViewerViewModel transcriptViewer)
            {
                await transcriptViewer.PublishSelectionAsVideo();
                return CommandResult.Completed;
            }


            // Otherwise, if there is content in the viewer, try to publish from there.

            if (prez.Viewer.IsShown)
            {
                var viewerContent = prez.ViewerContent;
                var media = viewerContent.DescendantMediaDrawings;


                if (media.Count > 0)
                {
                    // If a script is showing in presentation but not in the viewer,
                    // try to show the viewer panes as linked media of that script

                    var viewerShowingScript = viewerContent.ActiveCanvas is IScriptCanvas vs && vs.IsVisible && vs.CurrentScene != null;
                    var presShowingScript = presentationContent.ActiveCanvas is IScriptCanvas ps && ps.IsVisible && ps.CurrentScene != null;
                    var isPublishingFromScene = viewerShowingScript;

                    // The viewer panes are added to the script on the display as linked media only
                    // when the viewer itself is not showing a script.
                    if (presShowingScript && !isPublishingFromScene)
                    {
                        var canvas = (ScriptCanvas)presentationContent.ActiveCanvas!;
                        IReadOnlyArray<MediaPane> clones;

                        if (publishSinglePaneAsFull)
                        {
                            var pane = (MediaPane)viewerContent.MediaContainer.ActivePane.Clone(true);
                            pane.Layout = pane.Layout as FullLayout ?? new FullLayout();
                            clones = pane.AsReadOnlyArrayOf();
                        }
                        else
                        {
                            clones = viewerContent.MediaContainer.ActivePanes.SelectClonesToArray(true).AsReadOnlyArray();
                        }

                        if (canvas.CanShowLinkedMedia(clones, !publishSinglePaneAsFull))
                        {
                            if (!await prez.CanPublish(clones)) return CommandResult.Cancelled;

                            var showChange = await canvas.ShowLinkedMedia(clones, !publishSinglePaneAsFull);

                            await prez.StartPresenting(false);
                            var unblank = prez.PresentationContent.Unblank();

                            var all = CanvasChange.Create(showChange, unblank);

                            prez.AddUndoAction(all, new UserAction("Publish Linked Media"));

                            return CommandResult.Completed;
                        }
                    }


                    // In all other cases, just pause the presentation and publish as-is

                    await presentationContent.Timeline.Pause();


                    var hasAudiovisual = media.OfType<AudiovisualDrawing>().Any();
                    var hasMultiMedia = viewerContent.MediaContainer.Panes.OfType<MediaPane>().Count() > 1;
                    var hasSingleMedia = presentationContent.MediaContainer.Panes.OfType<MediaPane>().Count() == 1;
                    // Several viewer panes, or exactly one pane on the display, send the whole
                    // viewer canvas rather than the single active pane.
                    var fallThroughToPaneRendering = !publishSinglePaneAsFull && (hasMultiMedia || hasSingleMedia);
                    // Audiovisual content or a viewer script moves the original canvas to the
                    // display, so playback state carries over and the viewer keeps a copy.
                    var cloneCanvas = !publishSinglePaneAsFull && (hasAudiovisual || isPublishingFromScene);
                    var isPublishingAv = false;

                    // Order matters here: the original is held, removed from the viewer,
                    // published, and only then is the clone shown in the viewer.
                    if (cloneCanvas)
                    {
                        var canvas = viewerContent.ActiveCanvas;

                        // keep the original alive while it moves to presentation;
                        // a clone of it stays in the viewer
                        using (canvas.HoldReference())
                        {
                            var clones = await viewerContent.ActiveCanvas.CloneWithReference();

                            try
                            {
                                var clone = clones.First();

                                // the viewer clone must not start anything by itself
                                if (clone is ScriptCanvas presScript)
                                {
                                    presScript.AutoStartWaitTimers = false;
                                    presScript.AutoStartAudiovisuals = false;
                                    presScript.AutoStartDesignations = false;
                                }

                                // A refusal here returns before the original is removed from
                                // the viewer; the finally block only clears the clone list.
                                if (!await prez.CanPublish(canvas)) return CommandResult.Cancelled;

                                // remove the original from the viewer
                                viewerContent.Remove(canvas);

                                // the original goes to presentation and starts according to the settings
                                if (canvas is ScriptCanvas viewerScript)
                                {
                                    viewerScript.AutoStartWaitTimers = true;
                                    viewerScript.AutoStartAudiovisuals = this.CommandContext.AppSettings.Audiovisuals.BeginPlaybackWhenPresenting;
                                    viewerScript.AutoStartDesignations = this.CommandContext.AppSettings.Designations.BeginPlaybackWhenPresenting;
                                }


                                // Add the original to presentation
                                isPublishingAv |= canvas.HasAudiovisualContent();

                                var add = await presentationContent.ShowCanvas(canvas);
                                prez.AddUndoAction(add, new UserAction("Publish Viewer Content"));


                                // Add the clone to the viewer
                                await viewerContent.ShowCanvas(clone);
                                prez.Viewer.UndoService.Clear();
                            }
                            finally
                            {
                                // Clears the clone list whether publishing succeeded, was
                                // cancelled or threw.
                                clones.Clear();
                            }
                        }
                    }
                    else if (fallThroughToPaneRendering)
                    {
                        var clones = await viewerContent.ActiveCanvas.CloneWithReference();

                        try
                        {
                            var clone = clones.First();

                            if (clone is ScriptCanvas presScript)
                            {
                                presScript.AutoStartWaitTimers = true;
                            }

                            if (!await prez.CanPublish(clone)) return CommandResult.Cancelled;

                            isPublishingAv |= clone.HasAudiovisualContent();
                            var change = await presentationContent.ShowCanvas(clone);

                            prez.AddUndoAction(change, new UserAction("Publish Viewer Content"));
                        }
                        finally
                        {
                            clones.Clear();
                        }
                    }
                    else
                    {
                        // Single-pane path: only the active viewer pane is cloned onto the
                        // display.
                        var clone = (MediaPane)viewerContent.ActivePane.Clone(true, false, false, true);
                        var reuseExistingPanesIfPossible = !publishSinglePaneAsFull;

                        if (publishSinglePaneAsFull)
                        {
                            var layout = clone.Layout as FullLayout ?? new FullLayout();
                            clone.Layout = layout;
                        }

                        isPublishingAv |= clone.HasAudiovisualContent();

                        if (!await prez.CanPublish(clone)) return CommandResult.Cancelled;

                        var change = await presentationContent.MediaContainer.Panes.ShowMediaPanes(clone.AsReadOnlyArrayOf(), reuseExistingPanesIfPossible);

                        prez.AddUndoAction(change, new UserAction("Publish Active Viewer Pane"));
                    }


                    // Start prez, and start the timeline if appropriate

                    await prez.StartPresenting(false);
                    await this.AutoPlay(isPublishingAv, presentationContent.ActiveCanvas);


                    return CommandResult.Completed;
                }


                // Otherwise, open a native item of the viewer in its default app

                if (prez.Viewer.NativeItem?.Path is string path)
                {
                    var name = Path.GetFileName(path);

                    if (this.CommandContext.FileManager.IsFile(path) && this.CommandContext.FileManager.OpenInDefaultApp(path))
                    {
                        this.CommandContext.Messenger.Notify($"Opening '{name}'...");

                        // Off air, the display is blanked while the native file opens outside the
                        // application.
                        if (prez.IsPresentingOffAir)
                        {
                            await prez.PresentationContent.Blank();
                        }

                        return CommandResult.Completed;
                    }
                }
            }
        }

        // If any media, find the media or native file to publish.

        var cases = this.GetRecords<ICaseRecord>(param, false, findRecordsIfNone);

        // A record count outside the parameter's min and max cancels without showing anything.
        if (cases.Count == 0) return CommandResult.Cancelled;

        if (param is not null)
        {
            param.GetMinMaxCounts(out var minCount, out var maxCount);

            if (!cases.Count.IsBetween(minCount, maxCount)) return CommandResult.Cancelled;
        }

        IMediaRecord? record = cases[0] as IMediaRecord;

        // A native notebook that cannot be opened falls back to publishing its attachment, if it
        // has one.
        if (cases[0] is Notebook notebook)
        {
            if (notebook.IsNative)
            {
                var path = notebook.GetAbsoluteNativeFilePath();

                if (path != null)
                {
                    var name = Path.GetFileName(path);

                    if (this.CommandContext.FileManager.IsFile(path) && this.CommandContext.FileManager.OpenInDefaultApp(path))
                    {
                        this.CommandContext.Messenger.Notify($"Opening '{name}'...");

                        if (prez.IsPresentingOffAir)
                        {
                            await prez.PresentationContent.Blank();
                        }

                        return CommandResult.Completed;
                    }
                }
            }

            record = notebook.Attachment;
        }

        if (record is null) return CommandResult.Cancelled;

        // Ask if publishing is allowed

        if (!await prez.CanPublish(record)) return CommandResult.Cancelled;


        // Show the media in presentation
        {
            var change = await presentationContent.ShowMedia(record);
            prez.AddUndoAction(change, new(UserActionType.MediaShown, record.Barcode));
        }


        // Start prez, and start the timeline if appropriate
        await prez.StartPresenting(false);

        // Audiovisual detection looks through an attachment to its L1 media.
        var isAudiovisual = record.GetAttachmentOrSelf()?.FindL1Media() is IAudiovisualRecord;
        await this.AutoPlay(isAudiovisual, presentationContent.ActiveCanvas);

        return CommandResult.Completed;
    }

    #endregion


    #region Methods

    /// <summary>
    /// Starts playback after publishing; a null canvas does nothing.
    /// </summary>
    protected async Task AutoPlay(bool didPublishAudiovisual, Canvas? canvasInPresentation)
    {
        if (canvasInPresentation is null) return;

        if (canvasInPresentation is ScriptCanvas scriptCanvas)
        {
            // Always call AutoPlay on ScriptCanvas, since some sub-content may
            // need to be auto-played even if the user says not to auto-play
            // the entire element.

            await scriptCanvas.AutoPlay();
        }

        // Otherwise, only auto play the timeline if we're publishing AV content

        else if (didPublishAudiovisual && this.CommandContext.AppSettings.Audiovisuals.BeginPlaybackWhenPresenting)
        {
            await canvasInPresentation.Timeline.Play();
        }
    }

    #endregion
}
