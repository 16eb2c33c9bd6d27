    /*
     * Captures a typed query through the key hook service and shows the matching media record on
     * the presentation. ExecuteOverride starts the capture, then waits on a TaskCompletionSource
     * that ShowRecord settles from the capture callback, so the command ends only once the lookup
     * finishes, is cancelled or fails. ShowRecord first tries a direct repository match and falls
     * back to FindByAncestor, which walks parent and child levels by barcode segments. The shown
     * media, and a blank placed before it when one is needed, become a single undo action.
     * ShouldPlaybackBegin then decides from settings and the resulting scene whether playback
     * starts.
     */
    using System.Threading.Tasks;
    using OblaRo.Data;
    using OblaRo.Drawing;
    using OblaRo.Drawing.Animation;
    using OblaRo.Extensions;
    using OblaRo.Models;
    using OblaRo.Properties;
    using OblaRo.Services;
    using OblaRo.ViewModels.Presentation;
    using OblaRo.Collections;
    using OblaRo.Comparers;
using OblaRo.Threading;

    namespace OblaRo.Commands.Presentation;

public interface IShowRecordCommand : ICommand { }

[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IShowRecordCommand))]
public class ShowRecordCommand : PresentationCommandBase, IShowRecordCommand
{
    private readonly IKeyHookService _keyHookService;

    public ShowRecordCommand(IKeyHookService keyHookService, ICommandContext commandContext) : base(commandContext)
    {
        DisplayName = "Show Media";
        Category = CommandCategory.Media;
        IsSynchronous = true;
        ExecutionRequires.ElapsedSinceLastExecution = TimeSpan.Zero;
        _keyHookService = keyHookService;
    }

    protected override bool CanExecuteOverride(ICaseContext caseContext) => !_keyHookService.IsCapturing;

    protected override async Task<CommandResult> ExecuteOverride(ICaseContext caseContext, IExecutionStatus status)
    {
        // Without a presentation view model there is nothing to show on, so the command reports
        // Cancelled before any capture starts.
        if (!TryGetPresentationViewModel(out var vm))
            return CommandResult.Cancelled;

        // Bridges the callback-based capture to this async method; ShowRecord sets the result, the
        // cancellation or the exception, and the await below observes it.
        var tcs = new TaskCompletionSource();

        _keyHookService.BeginCapture(
            q =>
            {
                // ShowRecord is started without being awaited here; HandleFaulted logs a fault
                // under the background-operation aspect, and completion is signalled through tcs
                // instead.
                _ = ShowRecord(q, vm, tcs, caseContext, status).HandleFaulted(LogAspect.Tasks_BackgroundOperation);
            },
            new KeyHookCaptureOptions
            {
                Caption = "Show Media",
                HideFeedbackInPresentation = vm is not IPresentationDisplayViewModel
            });

        // Awaiting a cancelled source throws OperationCanceledException and a faulted one rethrows
        // the stored exception, so only a settled result reaches the Completed return.
        await tcs.Task;

        return CommandResult.Completed;
    }

    private async Task ShowRecord(string query, IPresentationViewModel viewModel, TaskCompletionSource tcs, ICaseContext caseContext, IExecutionStatus status)
    {
        try
        {
            // An empty or whitespace query cancels instead of reporting Not found.
            if (string.IsNullOrWhiteSpace(query))
            {
                tcs.TrySetCanceled();
                return;
            }

            using var repo = await caseContext.Repository.OpenRead(default);

            var findOptions = new FindMediaOptions(RecordRange.First);
            var records = await repo.Find(query, findOptions, status.CancellationToken);
            var result = records.FirstOrDefault();
            if (result == null)
            {
                // Search each level of the hierarchy.
                result = await FindByAncestor(query, repo, status);
            }

            if (result != null)
            {
                var media = result;

                var isPresenting = CommandContext.NavigationService.Presentation.IsPresenting;
                var allowOnTheFly = CommandContext.AppSettings.Designations.AllowOnTheFlyLinksWithShowMedia;

                var sceneIsDesignation = viewModel.ActiveCanvas is ScriptCanvas
                {
                    CurrentScene: DesignationAnimation
                };

                var changes = new List<CanvasChange>();

                // The blank goes into the same list as the show, so both are recorded in one
                // CanvasChanges undo entry; sceneIsDesignation was read before any change was
                // made.
                if (sceneIsDesignation && !allowOnTheFly)
                {
                    var blank = await viewModel.Content.Blank();
                    changes.Add(blank);
                }

                var showMedia = await ShowMedia(media, viewModel);
                changes.Add(showMedia);

                viewModel.AddUndoAction(new CanvasChanges(changes.AsReadOnlyArray(), false),
                    new UserAction(UserActionType.MediaShown, media.Barcode));

                // True when the record's attachment, or the record itself, leads through
                // FindL1Media to an audiovisual record.
                var publishedAv = media.GetAttachmentOrSelf(true)?.FindL1Media() is IAudiovisualRecord;

                // isPresenting was read before the awaits above, while ShouldPlaybackBegin
                // inspects the active canvas after the media has been shown.
                if (isPresenting && ShouldPlaybackBegin(publishedAv, viewModel.Content))
                    await viewModel.Content.PlayAll();

                CommandContext.Messenger.Notify($"Retrieved \"{result.Barcode}\"");
            }
            else
            {
                CommandContext.Messenger.Notify($"Not found: \"{query}\"");
            }

            tcs.TrySetResult();
        }
        catch (OperationCanceledException)
        {
            tcs.TrySetCanceled();
        }
        catch (Exception ex)
        {
            // Other failures are stored on the source, so the awaiting ExecuteOverride rethrows
            // them.
            tcs.TrySetException(ex);
        }
    }

    /// <summary>
    /// Looks up the query's first segment as a top-level barcode, then uses each following numeric
    /// segment to select a child by barcode id one level down. The walk is depth first in
    /// BarcodeComparer order and returns the first match. It returns null when there are not 2 or 3
    /// segments, when a child segment is not numeric, or when no level matches.
    /// </summary>
    private static async Task<IMediaRecord?> FindByAncestor(string query, IRepositoryReadContext repo,
        IExecutionStatus status)
    {
        // Barcodes can have variable level. 4-1 is the longest segment, which includes the full
        // length of case barcodes.

        const int maxSegmentLength = 4, minSegmentLength = 1;

        var barcodeSegments = BarcodeHelper.SplitBarcode(query, maxSegmentLength, minSegmentLength);

        if (barcodeSegments.Length is < 2 or > 3)
            return null;

        var ancestorBarcode = barcodeSegments[0];
        // The child segments are parsed as integers; a segment that is not numeric means no
        // match.
        var barcodeIds = new int[barcodeSegments.Length - 1];
        // For example, segments made of an ancestor part, "5" and "2" give barcodeIds [5, 2], so
        // level one is filtered by id 5 and level two by id 2.
        for (var i = 0; i < barcodeIds.Length; i++)
            if (!int.TryParse(barcodeSegments[i + 1], out barcodeIds[i]))
                return null;

        var l0Records = await repo.Find(ancestorBarcode, null, status.CancellationToken);
        l0Records = l0Records.OrderBy(p => p.Barcode, BarcodeComparer.Default).ToReadOnly();

        foreach (var l0 in l0Records)
        {
            if (l0.HasChildren)
            {
                var childSource0 = repo.GetChildSource((IParentRecord)l0);
                var parentFilter0 = new ParentKeyFilter(childSource0, l0.PrimaryKey);
                var barcodeFilter0 = new BarcodeIdFilter(barcodeIds[0]);
                var filter0 = new RecordFilterList(RecordFilterCombineMethod.And, parentFilter0, barcodeFilter0);

                var l1Records = await repo.Select(childSource0, new RecordRange(filter0));
                l1Records = l1Records.OfType<IMediaRecord>().OrderBy(c => c.Barcode, BarcodeComparer.Default).ToReadOnly();

                // With one id the search stops at the first level-one match; if this ancestor has
                // none, the empty loop below falls through to the next ancestor.
                if (barcodeIds.Length == 1 && l1Records.Count > 0)
                    return l1Records[0] as IMediaRecord;

                foreach (var l1 in l1Records)
                {
                    if (l1.HasChildren)
                    {
                        var childSource1 = repo.GetChildSource((IParentRecord)l1);
                        var parentFilter1 = new ParentKeyFilter(childSource1, l1.PrimaryKey);
                        var barcodeFilter1 = new BarcodeIdFilter(barcodeIds[1]);
                        var filter1 = new RecordFilterList(RecordFilterCombineMethod.And, parentFilter1,
                            barcodeFilter1);

                        var l2Records = await repo.Select(childSource1, new RecordRange(filter1));
                        l2Records = l2Records.OfType<IMediaRecord>().OrderBy(c => c.Barcode, BarcodeComparer.Default).ToReadOnly();

                        // With two ids the first level-two match under any level-one record wins;
                        // otherwise the walk moves on to the next sibling, then to the next
                        // ancestor.
                        if (barcodeIds.Length == 2 && l2Records.Count > 0)
                            return l2Records[0] as IMediaRecord;
                    }
                }
            }
        }

        return null;
    }

    /// <summary>
    /// A null content list counts as having no designation scene, so only the audiovisual rule can
    /// then return true.
    /// </summary>
    protected bool ShouldPlaybackBegin(bool didPublishAv, ICanvasList presentationContent)
    {
        var beginWhenPresenting = CommandContext.AppSettings.Designations.BeginPlaybackWhenPresenting;

        if (CommandContext.AppSettings.Audiovisuals.BeginPlaybackWhenPresenting && didPublishAv)
            return true;

        var sceneIsDesignation = presentationContent?.ActiveCanvas is ScriptCanvas { CurrentScene: DesignationAnimation };
        if (beginWhenPresenting && sceneIsDesignation)
            return true;

        return false;
    }
}
