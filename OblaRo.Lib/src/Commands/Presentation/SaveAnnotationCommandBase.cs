/*
 * Saves the media shown in a presentation's active panes as annotation records and writes each
 * treatment's file. SaveAnnotationRecords first saves audiovisual drawings as clips, then saves
 * all media drawings as treatments. It passes the clip IDs on, so a drawing whose record was just
 * replaced by a clip reuses that clip rather than getting a new treatment. It then deletes earlier
 * shared annotations that the new set no longer holds, and reports the saved barcodes. Progress
 * goes through the shared status object, which each save step moves up to 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Humanizer;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Drawing;
using OblaRo.Dto;
using OblaRo.Extensions;
using OblaRo.Messaging;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.Utils;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Commands.Presentation;

public abstract class SaveAnnotationCommandBase : PresentationViewModelCommandBase
{
    public SaveAnnotationCommandBase(ICommandContext commandContext)
        : base(commandContext) { }

    protected async Task<CommandResult> SaveAnnotationRecords(
        IPresentationViewModel viewModel,
        bool alwaysCreateNewRecords,
        ICaseContext caseContext,
        IExecutionStatus status
    )
    {
        // A null view model ends the command as cancelled, before anything is read or saved.
        if (viewModel == null)
            return CommandResult.Cancelled;
        // With no canvas or container the pane list is empty; both save steps then return empty
        // lists and nothing is written.
        var panes = viewModel.ActiveCanvas?.MediaContainer?.ActivePanes ?? ReadOnlyArray<MediaPane>.Empty;
        var clipDrawings = panes
            .Select(r => r.ActiveMedia)
            .OfType<AudiovisualDrawing>()
            .WhereNotNull()
            .ToReadOnly();
        // Earlier shared annotations are read here, before the save steps call ReplaceRecord on
        // the drawings, so they still reflect the old records.
        var existingClipAnnotations = clipDrawings
            .Select(a => a.RecordSet.MediaRecord)
            .OfType<Clip>()
            .SelectMany(a => a.SharedAnnotations)
            .ToReadOnly();
        var clips = await SaveClipsInternal(
            clipDrawings,
            alwaysCreateNewRecords,
            viewModel,
            caseContext,
            status
        );
        // The clip IDs go to the treatment step, where a drawing whose record is now one of these
        // clips updates it instead of creating a new record.
        var clipIds = clips.ToDatabaseIds();
        var mediaDrawings = panes
            .Select(r => r.ActiveMedia)
            .OfType<MediaDrawing>()
            .WhereNotNull()
            .ToReadOnly();
        var existingPageAnnotations = mediaDrawings
            .Select(a => a.RecordSet.MediaRecord)
            .OfType<Treatment>()
            .SelectMany(a => a.SharedAnnotations)
            .ToReadOnly();
        var treatments = await SaveTreatmentsInternal(
            viewModel,
            mediaDrawings,
            alwaysCreateNewRecords,
            clipIds,
            caseContext,
            status
        );
        // Cleanup runs only when existing records were updated, and only when the drawings held
        // more than one earlier shared annotation in all.
        var count = existingClipAnnotations.Count + existingPageAnnotations.Count;
        if (!alwaysCreateNewRecords && count > 1)
        {
            try
            {
                // Example: three panes once shared A, B and C, and now two panes save A and B; the
                // distinct old set A, B, C minus the saved records leaves C to delete.
                var deleteRecords = existingClipAnnotations
                    .Concat(existingPageAnnotations)
                    .DistinctByEquivalence()
                    .Except(treatments)
                    .Except(clips)
                    .ToReadOnly();
                if (deleteRecords.Count > 0)
                {
                    var parameter = new DeleteRecordsCommandParameter()
                    {
                        DeleteFiles = true,
                        Records = deleteRecords,
                        SuppressConfirmationPrompt = true,
                        DoNotDeleteSharedAnnotations = true,
                    };
                    await CommandContext.CommandManager.Commands.DeleteRecords.Execute(parameter);
                }
            }
            catch (Exception ex)
            {
                // A failed delete is logged and not rethrown, since the new records are already
                // committed.
                Log.Handle(ex, LogAspect.Record_Delete);
            }
        }
        try
        {
            // Only viewer view models get the media bar message, and a saved treatment is shown in
            // preference to a clip.
            if (viewModel is IViewerViewModel)
            {
                var item = treatments.FirstOrDefault() ?? clips.FirstOrDefault();
                if (item != null)
                {
                    var message = new ShowInMediaBarMessage(
                        item,
                        item.Parent,
                        false,
                        true,
                        false,
                        false
                    );
                    // The message is sent without awaiting; a fault is handed to HandleFaulted
                    // instead of stopping the save.
                    viewModel.ViewModelContext.AppMessenger.SendAsync(message).HandleFaulted();
                }
            }
            // Distinct is needed because a clip reused in the treatment step appears in both
            // lists.
            var records = clips.Concat(treatments).Distinct().ToReadOnly();
            var names = records.SelectToArray(t => t.Barcode);
            // The label is "clip" only when every saved record is a clip record, so two clips give
            // "Saved 2 clips: " followed by their barcodes joined with commas.
            var typeText = records.All(a => a is IClipRecord) ? "clip" : "annotation";
            CommandContext.Messenger.Notify(
                "Saved " + typeText.ToQuantity(records.Count) + ": " + names.Join(", ")
            );
        }
        catch (Exception ex)
        {
            // A failure while showing or reporting is only logged, and the command still
            // completes.
            Log.Warning("Failed to show annotation after saving.", LogAspect.Media_Annotations, ex.ToString());
        }
        return CommandResult.Completed;
    }

    #region Save Clip
    private async Task<IReadOnlyArray<IAnnotationRecord>> SaveClipsInternal(
        IReadOnlyArray<AudiovisualDrawing> drawings,
        bool alwaysCreateNewRecords,
        IPresentationViewModel viewModel,
        ICaseContext caseContext,
        IExecutionStatus status
    )
    {
        // With no audiovisual drawings the status is left untouched and an empty list is returned.
        if (drawings.Count == 0)
        {
            return ReadOnlyArray<IAnnotationRecord>.Empty;
        }
        // The clip range defaults to the timeline's active range, and a viewer's tuned start or
        // stop time replaces each end that is set.
        var startTime = viewModel.TimelineModel.ActiveRange.Begin;
        var stopTime = viewModel.TimelineModel.ActiveRange.End;
        if (viewModel is IViewerViewModel viewerViewModel)
        {
            startTime = viewerViewModel.TuningModel.ClipStartTime ?? startTime;
            stopTime = viewerViewModel.TuningModel.ClipStopTime ?? stopTime;
        }
        // Equal times are rejected as well; the thrown cancellation ends the whole save before any
        // treatment is written.
        if (startTime >= stopTime)
        {
            await CommandContext.NavigationService.ShowWarningDialog(
                "The clip start time must fall before the stop time."
            );
            throw new OperationCanceledException();
        }
        var mediaRecords = new Dictionary<MediaDrawing, MediaRecordSet>();
        var clipRecords = new List<IAnnotationRecord>();
        foreach (var drawing in drawings)
        {
            var mediaSourceRecord = drawing.RecordSet.MediaSourceRecord;
            // Drawings whose source record is not a segment are skipped, so they get no clip and
            // no entry in the results.
            if (mediaSourceRecord is AudiovisualSegment segment)
            {
                using (segment.BeginNotifySuspensionScope(false))
                {
                    // Each drawing opens its own read-write repository and commits on its own, so
                    // clips saved before a later failure stay saved.
                    using var repo = await caseContext.Repository.OpenReadWrite();

                    var clip = drawing.RecordSet.MediaRecord as Clip;
                    // An existing clip is updated unless new records are forced; otherwise a fresh
                    // child is created after the segment's children are loaded.
                    if (alwaysCreateNewRecords || clip == null)
                    {
                        await segment.LoadChildren(repo);
                        clip = segment.CreateChild();
                    }
                    // The existing limit is reused if present, and both ends are marked as tuned
                    // with the range chosen above.
                    var limit = clip.Limit ?? clip.CreateLimit();
                    limit.StartTime = startTime;
                    limit.StopTime = stopTime;
                    limit.IsStartTuned = true;
                    limit.IsStopTuned = true;
                    limit.SegmentBarcodeId = segment.BarcodeId;
                    clip.Limit = limit;
                    // Only a clip flagged as phantom is added to the segment's children and given
                    // a default name before it is saved.
                    if (clip.IsPhantom)
                    {
                        segment.Children.Add(clip);
                        clip.SetDefaultName();
                    }
                    // The clip and limit are saved and the segment updated before the single
                    // commit for this drawing.
                    await repo.Save(clip);
                    await repo.Save(limit);
                    await repo.Update(segment);
                    await repo.CommitChanges();
                    clipRecords.Add(clip);
                    // Adding the same drawing twice would throw here, since the dictionary rejects
                    // duplicate keys.
                    mediaRecords.Add(drawing, new MediaRecordSet(clip, clip, segment, null));
                }
            }
        }
        // Record sets are replaced only after every clip is committed, so the drawings switch to
        // their clips together.
        foreach (var item in mediaRecords)
        {
            item.Key.ReplaceRecord(item.Value);
        }
        status.PercentComplete = 1;
        return clipRecords.AsReadOnlyArray();
    }
    #endregion Save Clip

    #region Save Treatment
    private async Task<IReadOnlyArray<IAnnotationRecord>> SaveTreatmentsInternal(
        IPresentationViewModel viewModel,
        IReadOnlyArray<MediaDrawing> drawings,
        bool alwaysCreateNewRecords,
        IReadOnlyArray<DatabaseId> updateIds,
        ICaseContext caseContext,
        IExecutionStatus status
    )
    {
        if (drawings.Count == 0)
        {
            return ReadOnlyArray<IAnnotationRecord>.Empty;
        }

        // A treatment is saved only when there is an image, more than one drawing, cropping, or an
        // audiovisual drawing with children.
        var hasImages = drawings.OfType<ImageDrawing>().Any();
        var isMultipleDrawings = drawings.Skip(1).Any();
        // A drawing whose layout is not a FitLayout also counts as cropped, because the
        // null-conditional result is not true.
        var hasCropping = drawings.Where(d =>
                (d.Layout as FitLayout)?.FitRange.IsFullHeight != true
            )
            .Any();
        var isAudioVisualDrawing = drawings.OfType<AudiovisualDrawing>().Any(d => d.HasChildren);
        // Example: one video drawing in a full-height fit with no children returns an empty list,
        // leaving any clip as the only record.
        if (!isAudioVisualDrawing && !isMultipleDrawings && !hasCropping && !hasImages)
        {
            return ReadOnlyArray<IAnnotationRecord>.Empty;
        }

        var mediaRecords = new Dictionary<MediaDrawing, MediaRecordSet>();
        var annotationRecords = new List<IAnnotationRecord>();
        // Content is locked only for drawings in a split layout, when any pane is already locked
        // or the setting asks for locking on save.
        var hasSplitMedias = drawings.Any(d => d.Parent?.Layout is SplitLayout);
        var paneIsLocked = drawings.Any(d => (d.Parent as MediaPane)?.IsContentLocked == true);
        var lockOnSave = CommandContext.AppSettings.Presentation.IsPaneContentLockedOnSave;
        var isPaneContentLocked = hasSplitMedias && (paneIsLocked || lockOnSave);
        var toDelete = new List<IRecord>();
        var dtoByPath = new Dictionary<string, TreatmentDto>();

        // When the lock comes only from the setting, the view model and every pane holding a
        // drawing are locked before saving.
        if (isPaneContentLocked && !paneIsLocked)
        {
            viewModel.IsPaneContentLocked = true;
            foreach (var drawing in drawings)
            {
                if (drawing.Parent is MediaPane mediaPane)
                {
                    mediaPane.IsContentLocked = true;
                }
            }
        }

        PendingRepositoryNotifications prn;
        using (var repo = await caseContext.Repository.OpenReadWrite())
        {
            for (var i = 0; i < drawings.Count; ++i)
            {
                var media = drawings[i];
                // A drawing with no annotatable top-level media cancels the whole save. The shown
                // page is that media also when a document was shown by its ID, as Can Execute
                // finds it.
                var parentRecord =
                    (media.RecordSet.MediaSourceRecord?.FindL2Media() as IAnnotateableRecord)
                    ?? throw new OperationCanceledException();
                // A copy of the parent's layout is kept on the drawing, which is then written into
                // the treatment file through the drawing.
                media.ParentLayout = media.Parent?.Layout?.Clone(true);
                IAnnotationRecord annotation = media.RecordSet.MediaRecord as IAnnotationRecord;
                // A record whose ID is among the just-saved clips is always updated, even when new
                // records are forced.
                var createRecord = alwaysCreateNewRecords || annotation == null;
                if (
                    annotation != null
                    && updateIds.Contains(annotation.DatabaseId)
                )
                {
                    createRecord = false;
                }
                if (createRecord)
                {
                    // Children are loaded before CreateChild, and the new record is tied to the
                    // parent's AutoId and saved at once.
                    await parentRecord.LoadChildren(repo);
                    annotation = (IAnnotationRecord)parentRecord.CreateChild();
                    annotation.L2Id = parentRecord.AutoId;
                    using (parentRecord.BeginNotifySuspensionScope(false))
                    {
                        parentRecord.Children.Add(annotation);
                        await repo.Save(annotation);
                    }
                }
                else
                {
                    var shareCount = annotation.SharedAnnotations.Count;
                    // When fewer drawings remain than the record's shares, its shared lists are
                    // cleared and every share after the first is queued for deletion; three shares
                    // with two drawings queue two.
                    if (drawings.Count < shareCount)
                    {
                        var attributes = annotation.Attributes;
                        if (attributes != null)
                        {
                            attributes.SharedTreatments = null;
                            attributes.SharedClips = null;
                            var excess = annotation.SharedAnnotations.Skip(1).ToReadOnly();
                            toDelete.AddRange(excess);
                        }
                    }
                }
                annotationRecords.Add(annotation);
                mediaRecords.Add(media, new MediaRecordSet(annotation, annotation, parentRecord));
            }
            // Each drawing now has a record, so progress moves to 40 percent.
            status.PercentComplete = 0.4f;
            var drawingIndex = 0;
            // The records and drawings were filled in the same order, so drawingIndex pairs each
            // record with its drawing.
            foreach (var annotation in annotationRecords)
            {
                annotation.GetAttributes().IsPaneContentLocked = isPaneContentLocked;
                // Each record lists itself first and then the others in order, so records A and B
                // get the lists A, B and B, A.
                var shared = annotation.Yield().Concat(
                        annotationRecords.Where(o => !ReferenceEquals(o, annotation))
                    )
                    .ToReadOnly();
                annotation.SharedAnnotations.SetItems(shared.ToReadOnly());
                await repo.Save(annotation);
                var path = annotation.DataContext.GetAbsoluteFilePath(annotation as IRecordWithFile);
                // Two records with the same file path would make this Add throw.
                dtoByPath.Add(path, new TreatmentDto(annotation, drawings[drawingIndex++]));
            }
            // Each distinct parent is updated once, even when several records share it.
            var parentRecords = annotationRecords
                .Select(t => t.Parent)
                .WhereNotNull()
                .Distinct()
                .ToReadOnly();
            await repo.Update(parentRecords);
            // Notifications are held back and sent only after the treatment files are written.
            prn = await repo.CommitChanges(suppressNotifications: true);
        }
        // Files are written after the repository is closed; the folder is created first, and each
        // write goes through TaskHelper.InvokeWithRetries.
        foreach (var kvp in dtoByPath)
        {
            var path = kvp.Key;
            var dto = kvp.Value;
            CommandContext.FileManager.EnsureFolder(Path.GetDirectoryName(path));
            await TaskHelper.InvokeWithRetries(() =>
            {
                XmlUtil.Save(dto, path, CommandContext.FileManager);
            });
            Log.Info("Saved annotation file: '" + path + "'", LogAspect.Media_Annotations);
        }
        prn.Send().HandleFaulted();
        status.PercentComplete = 0.8f;
        // The drawings already show the saved annotations, so they are not loaded again from the
        // treatment file.
        foreach (var item in mediaRecords)
        {
            item.Key.ReplaceRecord(item.Value, setTreatmentsAsLoaded: true);
        }
        // Excess shares are deleted last, after the drawings hold their new records, and this
        // delete raises no notifications.
        if (toDelete.Count > 0)
        {
            var parameter = new DeleteRecordsCommandParameter()
            {
                DeleteFiles = true,
                Records = toDelete.AsReadOnlyArray(),
                SuppressConfirmationPrompt = true,
                SuppressNotifications = true,
                DoNotDeleteSharedAnnotations = true,
            };
            await CommandContext.CommandManager.Commands.DeleteRecords.Execute(parameter);
        }
        status.PercentComplete = 1;
        return annotationRecords.AsReadOnlyArray();
    }
    #endregion Save Treatment
}
