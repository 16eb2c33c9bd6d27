/*
 * Designation work for the transcript toolkit. It asks the user to order the depositions a script
 * uses, and turns transcript lines into designations, limits and scenes. New scenes are inserted
 * into a script and stored. It also previews lines, publishes them to the presentation as a hidden
 * script, merges adjoining scenes, hands overlap removal to a dialog, and changes a designation's
 * line range and times. Dialog view models come from injected factories. The preview view model is
 * kept in PreviewModel and reused while it is shown. When storing, designations go first so that
 * their limits and scenes can take database keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Designations;
using OblaRo.ViewModels.Presentation;


namespace OblaRo.Transcripts;


public partial class TranscriptToolkit
{
    #region --Programmatic commands--

    /// <summary>
    /// Builds one entry per script with the distinct depositions its designation scenes reach.
    /// Children of all scripts are loaded in a single read first. When a script reaches two or more
    /// depositions, a dialog lets the user set their order. Cancelling any dialog throws
    /// OperationCanceledException, so the result is lost even for scripts already handled.
    /// Dictionary.Add throws if the same script appears twice in the input.
    /// </summary>
    public async Task<Dictionary<IScriptRecord, List<Deposition>>> GetDepositionOrder(IReadOnlyList<IScriptRecord> scripts, ICaseContext caseContext)
    {
        // Gather distinct depositions by script
        var deposByScript = new Dictionary<IScriptRecord, List<Deposition>>();
        // s.Children is read below and must be loaded before that.
        await caseContext.Repository.Read(async r => await r.LoadChildren(scripts));
        foreach (var s in scripts)
        {
            // A designation's parent is a segment, and the segment's parent is the deposition.
            // Scenes whose attachment is not a Designation give null and are dropped.
            var d = s.Children.ReadOnly.OfType<ISceneRecord>()
                .Select(c => (c.Attachment as Designation)?.Parent?.Parent)
                .WhereNotNull()
                .DistinctByEquivalence().ToReadOnly();

            // Only two or more transcripts leave an order to choose.
            if (d.Count > 1)
            {
                var vm = _depoOrderFactory.Invoke(caseContext);
                vm.Caption = $"The list '{s.Id}' references these transcripts. Move them up or down to set the sort order.";
                vm.AddDepositions(d);
                // Any answer but Yes counts as a cancel.
                if (await vm.ShowDialog() != DialogResult.Yes)
                {
                    throw new OperationCanceledException();
                }

                // Takes the order the user left in the dialog.
                deposByScript.Add(s, vm.Depositions.ToList());
            }
            else
            {
                // A script with no designation scenes references no transcript: its list is empty.
                deposByScript.Add(s, d.ToList());
            }
        }

        return deposByScript;
    }
    
    public IConfirmAddHighlightersViewModel CreateConfirmAddHighlightersDialog() => _confirmAddHighlightersModelFactory();

    /// <summary>
    /// Change.Create takes the current position first and the previous one second.
    /// </summary>
    public IConfirmUpdateTunePositionViewModel
        CreateConfirmUpdateDialog(TuningMode mode, TimeSpan previousPosition, TimeSpan currentPosition)
        => _confirmUpdateModelFactory(mode, Change.Create(currentPosition, previousPosition));

    /// <summary>
    /// Lines are grouped by VideoId and matched to the deposition segment with that BarcodeId.
    /// Lines with no matching segment are skipped. Within a segment, loaded and unloaded lines form
    /// separate groups. Each group becomes a designation, a limit and a scene inserted into the
    /// script at index. For example, all loaded lines on two segments give two scenes, at index and
    /// index+1. Returns null when nothing was added, and then nothing is stored.
    /// </summary>
    public async Task<List<ISceneRecord>?> InsertDesignationScenes(
        int index,
        IScriptRecord script,
        Deposition deposition, Highlighter? highlighter,
        IReadOnlyList<TranscriptLine> transcriptLines,
        IRepositoryReadWriteContext repo)
    {
        // Load script children + attachments
        await repo.LoadChildren([script]).ConfigureAwait(false);
        // Attachment ids of scenes already in the script are kept as ordinal strings, so a
        // designation already present is not inserted again.
        var existingDesignationIds = new HashSet<string>(script.Children.ReadOnly.OfType<DesignationScene>().Select(s => s.AttachmentDatabaseId.ToString()), StringComparer.Ordinal);

        // Set up common objects
        var scenesAdded = new List<ISceneRecord>();
        // ToLookup keeps keys in order of first appearance, so segments are handled in the order
        // of the input lines.
        foreach (var segmentLineGroup in transcriptLines.ToReadOnly().ToLookup(l => l.VideoId))
        {
            var segment = deposition.Children.ReadOnly.FirstOrDefault(s => s.BarcodeId == segmentLineGroup.Key);
            if (segment == null)
            {
                continue;
            }

            // Sorting by Index lets First and Last give the group's page/line ends.
            var lineGroups = segmentLineGroup.OrderBy(l => l.Index).ToReadOnly();
            // A group's range runs from its first to its last line, even where lines of the other
            // group lie between them.
            foreach (var lineGroup in lineGroups.ToLookup(l => l.IsLoaded))
            {
                var designation = DataContext.CreateRecord<Designation>()
                    .Assign(d => d.Parent = segment)
                    .Assign(d => d.GetAttributes().EditedLines = lineGroup.Cast<TranscriptLine>().ToList());

                var range = designation.CreateLimit();
                range.FirstPageLine = lineGroup.First().PageLine;
                range.LastPageLine = lineGroup.Last().PageLine;
                TranscriptLine? first, last;
                // Loaded lines carry their own times. Otherwise the designation loads its edited
                // lines, and the times are read from those.
                if (lineGroup.Key)
                {
                    first = lineGroup.First();
                    last = lineGroup.Last();
                }
                else
                {
                    await designation.LoadEditedLines(false);
                    first = designation.Attributes?.EditedLines?.FirstOrDefault();
                    last = designation.Attributes?.EditedLines?.LastOrDefault();
                }

                // A missing time throws here. Scenes inserted earlier in this call stay in
                // script.Children, but nothing has been stored yet.
                range.StartTime = first?.VideoStartTime ?? throw new NullReferenceException("No starting line identifier");
                range.StopTime = last?.VideoStopTime    ?? throw new NullReferenceException("No ending line identifier");
                designation.Limit = range;

                // Uses the given highlighter, otherwise the case's first highlighter. With
                // neither, the designation keeps its default.
                var highlighterId = highlighter?.Id ?? Highlighters.FirstOrDefault()?.Id;
                if (highlighterId != null)
                {
                    range.HighlighterId = highlighterId.Value;
                }

                var scene = DataContext.CreateRecord<DesignationScene>().Assign(s => s.Attachment = designation);
                // A skipped scene does not advance index, so the next scene takes its place.
                if (existingDesignationIds.Contains(scene.AttachmentDatabaseId.ToString()))
                {
                    continue; // Do not duplicate
                }

                // index is bumped after each insert, so new scenes go in order from the given
                // position.
                scenesAdded.Add(scene);
                script.Children.Insert(index++, scene);
            }
        }

        // Null rather than an empty list signals that no scene was added.
        if (scenesAdded.Count == 0)
        {
            return null;
        }

        // The designations are stored first, so their limits and scenes can take their keys.
        var designations = scenesAdded.Select(s => (Designation)s.Attachment).ToReadOnly();
        await repo.Insert(designations.ToReadOnly<IRecord>()).ConfigureAwait(false);
        await repo.Insert(designations.Select(d => d.Limit).ToReadOnly<IRecord>()).ConfigureAwait(false);
        await repo.UpdateChildCounts(designations.Select(d => d.Parent!.DatabaseId).Distinct().ToReadOnly()).ConfigureAwait(false);
        // SourceId comes from the attachment's DatabaseId, which the insert of the designations
        // gave it.
        scenesAdded.ForEach(s => s.SourceId = s.Attachment.DatabaseId.ToString());
        // Renumbers every child. New scenes are left out here because they are inserted below,
        // while the rest only need an update.
        var reordered = script.Children.ReassignDisplayOrder().Except(scenesAdded).ToReadOnly<IRecord>();
        await repo.Insert(scenesAdded.ToReadOnly<IRecord>()).ConfigureAwait(false);
        await repo.Update(reordered).ConfigureAwait(false);
        await repo.Save(script).ConfigureAwait(false);
        return scenesAdded;
    }
    
    /// <summary>
    /// Returns quietly when no case can be held or no segment is found for the lines. Plays from
    /// the earliest start to the latest stop among the lines on the found segment. An existing
    /// preview is reused while shown; otherwise a new one is created and shown first.
    /// </summary>
    public async Task PreviewDesignation(Deposition depo, IReadOnlyList<ITranscriptLineViewModel> lines)
    {
        if (!OblaRoContext.Case.TryHold(out var caseContext))
        {
            return;
        }

        using (caseContext)
        {
            DepositionSegment? segment;
            // The read context is disposed before playback starts.
            using (var repo = await caseContext.Repository.OpenRead())
            {
                segment = await GetFirstSegment(depo, lines.ToItems(), repo);
                if (segment == null)
                {
                    return;
                }
            }

            // Lines on any other segment are dropped, so the preview covers one segment.
            lines = lines.Where(l => l.Item.VideoId == segment!.BarcodeId).ToReadOnly();
            var beginTime = lines.Min(s => s.Item.VideoStart);
            var endTime = lines.Max(s => s.Item.VideoStop);
            var preview = PreviewModel;
            // The comparison with true also covers a null PreviewModel.
            if (preview?.IsShown != true)
            {
                PreviewModel = preview = _previewModelFactory();
                await NavigationService.Show(preview);
            }

            await preview.PlayPreview(segment!, lines, beginTime, endTime);
        }
    }

    /// <summary>
    /// Starts presenting. With no lines, it shows the whole deposition media, records an undo step
    /// and plays. Otherwise it splits the lines into runs on one segment with consecutive LineIndex
    /// values. Each run becomes a read-only designation scene in a hidden script that is shown with
    /// an undo step. For example, LineIndex 4, 5, 6 and 9 on one segment give the runs 4–6 and 9.
    /// </summary>
    public async Task PublishImpeachment(Deposition depo, IReadOnlyList<ITranscriptLineViewModel> lines)
    {
        if (!OblaRoContext.Case.TryHold(out var caseContext))
        {
            return;
        }

        using (caseContext)
        {
            await CommandManager.Commands.Presentation.StartPresenting.Execute();
            var content = NavigationService.Presentation.PresentationContent;

            if (lines.Count == 0)
            {
                var change = await content.ShowMedia(depo)!;
                NavigationService.Presentation.AddUndoAction(change, new UserAction(UserActionType.MediaShown, depo.Id ?? "Transcript"));
                await content.Timeline.Play();
                return;
            }

            var script = DataContext.CreateRecord<DesignationScript>()
                .Assign(s => s.IsHidden = true);

            var designationStartIndex = 0;
            do
            {
                // Scans from the run's start until the run ends, builds one scene, then breaks so
                // the outer loop starts the next run.
                for (var endLineIndex = designationStartIndex; endLineIndex < lines.Count; endLineIndex++)
                {
                    // The end-of-list test comes first, so lines[endLineIndex + 1] is never read
                    // past the last line.
                    if (endLineIndex == lines.Count - 1 ||
                        lines[endLineIndex].SyncInfo.SegmentBarcodeId != lines[endLineIndex + 1].SyncInfo.SegmentBarcodeId ||
                        lines[endLineIndex].LineIndex                 != lines[endLineIndex + 1].LineIndex - 1)
                    {
                        var count = endLineIndex - designationStartIndex + 1;
                        var designationLines = lines.Skip(designationStartIndex).Take(count).ToReadOnly();

                        // Compute timing
                        var startTime = designationLines[0].Item.VideoStartTime;
                        var stopTime = designationLines[^1].Item.VideoStopTime;
                        // When the last line stops before the run starts, earlier lines are tried
                        // from the second-to-last backwards. The first stop after the start is
                        // kept. If none is later, stopTime ends as the first line's stop.
                        if (stopTime < startTime)
                        {
                            foreach (var l in designationLines.Reverse().Skip(1))
                            {
                                stopTime = l.Item.VideoStopTime;
                                if (stopTime > startTime)
                                {
                                    break;
                                }
                            }
                        }

                        DepositionSegment? segment = null;
                        using (var repo = await caseContext.Repository.OpenRead())
                        {
                            // The segment is looked up from the run's first line only.
                            segment = await GetFirstSegment(depo, ReadOnlyArray.AsReadOnlyArrayOfWhereNotNull(designationLines[0].Item), repo);
                        }

                        var designation = DataContext.CreateRecord<Designation>()
                            .Assign(d => d.Parent = segment)
                            .Assign(d => d.UseEditedLinesForAllText = true)
                            .Assign(d => d.GetAttributes().EditedLines = designationLines.ToItems().ToList())
                            .Assign(d => d.GetAttributes().IsReadOnly = true);

                        designation.Limit = designation.CreateLimit()
                            .Assign(l => l.FirstPageLine = designationLines[0].Item.PageLine)
                            .Assign(l => l.LastPageLine = designationLines[^1].Item.PageLine)
                            .Assign(l => l.StartTime = startTime)
                            .Assign(l => l.StopTime = stopTime);

                        var scene = DataContext.CreateRecord<DesignationScene>().Assign(s => s.Attachment = designation);
                        script.Children.Add(scene);
                        designationStartIndex = endLineIndex + 1;
                        break;
                    }
                }
            } while (designationStartIndex <= lines.Count - 1);

            await content.Timeline.Pause();
            var showChange = await content.ShowScript(script)!;
            // lines is non-empty here, so lines[0] exists.
            var desc = $"Publish '{depo.Id}' from {lines[0].PageLine}";
            NavigationService.Presentation.AddUndoAction(showChange, new UserAction(desc));
            if (OblaRoContext.AppSettings.Designations.BeginPlaybackWhenPresenting)
            {
                // Waits one second before playback when the setting asks for it.
                await Task.Delay(1000);
                await content.Timeline.Play();
            }
        }
    }

    /// <summary>
    /// Every scene must have the same parent script. Each pass lets a scene absorb the scenes that
    /// TryFindMergeable returns, taking over their links and the matching end of their limit.
    /// Absorbed scenes are removed from the script. Passes repeat until one merges nothing. With
    /// saveChanges, updates are committed in one read-write context and deletions in a second.
    /// </summary>
    public async Task MergePageToPage(IReadOnlyList<ISceneRecord> scenes, bool saveChanges, ICaseContext caseContext)
    {
        if (scenes.Count == 0)
        {
            return;
        }

        // MERGE PAGE TO PAGE ONLY

        var script = scenes[0].Parent;
        if (script == null)
        {
            Guard.Throw(new ArgumentException("Scenes must have a parent assigned.", nameof(scenes)));
            return;
        }

        foreach (var s in scenes)
        {
            if (s.Parent?.IsEquivalent(script) != true)
            {
                Guard.Throw(new ArgumentException("Scenes must have the same parent.", nameof(scenes)));
            }
        }

        var updatedDesignations = new List<Designation>();
        var updatedLimits = new List<Limit>();
        var updatedLinks = new List<Link>();
        var deletedScenes = new List<ISceneRecord>();
        // Every merged scene is removed from this list. The count check after the loop shows
        // whether anything merged.
        var availableForMerge = new List<ISceneRecord>(scenes);

        bool didMerge;
        do
        {
            didMerge = false;
            foreach (var s in scenes)
            {
                // Scenes already absorbed cannot absorb others.
                if (deletedScenes.Contains(s))
                {
                    continue;
                }

                // Only scenes with a designation, a limit and a transcript on the deposition can
                // absorb others.
                if ((s.Attachment as Designation)?.Limit is Limit range &&
                    (s.Attachment as Designation)?.Parent?.Parent?.Transcript != null)
                {
                    // The while loop lets one scene absorb several neighbours within the same
                    // pass.
                    while (TryFindMergeable(s, availableForMerge, out var toMerge, out var isMergeBefore))
                    {
                        availableForMerge.Remove(toMerge);
                        if (toMerge.Attachment is Designation toMergeDesignation &&
                            toMergeDesignation.Limit is Limit toMergeLimit)
                        {
                            deletedScenes.Add(toMerge);
                            didMerge = true;

                            // Merge deposition lines
                            if (toMergeDesignation.ChildCount > 0)
                            {
                                // Links are loaded only when the designation has some. They move
                                // to the surviving designation and are kept for the update.
                                await toMergeDesignation.LoadChildren(caseContext.Repository);
                                updatedLinks.AddRange(toMergeDesignation.Children.ReadOnly);
                                (s.Attachment as Designation)!.Children.AddRange(toMergeDesignation.Children.ReadOnly);
                                toMergeDesignation.Children.Clear();
                            }

                            // Merge the ranges
                            if (isMergeBefore)
                            {
                                range.FirstPageLine = toMergeLimit.FirstPageLine;
                                range.Start = toMergeLimit.Start;
                                range.IsStartTuned = toMergeLimit.IsStartTuned;
                            }
                            else
                            {
                                range.LastPageLine = toMergeLimit.LastPageLine;
                                range.Stop = toMergeLimit.Stop;
                                range.IsStopTuned = toMergeLimit.IsStopTuned;
                            }

                            // The merged limit keeps the larger of the two MaxLineTime values.
                            range.MaxLineTime = Math.Max(range.MaxLineTime, toMergeLimit.MaxLineTime);
                            (s.Attachment as Designation)!.SetDefaultName();
                            updatedDesignations.Add((s.Attachment as Designation)!);
                            updatedLimits.Add(range);
                        }
                    }
                }
            }
        } while (didMerge);

        // An unchanged count means no merge happened, so the script is left as it was.
        if (availableForMerge.Count == scenes.Count)
        {
            return;
        }

        script.Children.RemoveRange(deletedScenes.AsReadOnlyArray());

        // COMMIT

        if (saveChanges)
        {
            using (var repo = await caseContext.Repository.OpenReadWrite())
            {
                await repo.Save(script);
                await repo.Update(updatedDesignations.AsReadOnlyArray());
                await repo.Update(updatedLimits.AsReadOnlyArray());
                await repo.Update(updatedLinks.AsReadOnlyArray());
                await repo.CommitChanges();
            }

            // The deletions run only after the updates above are committed, in their own context.
            if (deletedScenes.Count > 0)
            {
                using (var repo = await caseContext.Repository.OpenReadWrite())
                {
                    await repo.Delete(deletedScenes.AsReadOnlyArray());
                    await repo.CommitChanges();
                }
            }
        }
    }

    /// <summary>
    /// Keeps scripts with children, designation scenes and notebooks attached to either, then hands
    /// them to the overlap dialog. Other records are ignored. The dialog is still shown when none
    /// match. Empty input returns an empty list without a dialog. Cancelling throws
    /// OperationCanceledException.
    /// </summary>
    public async Task<List<IScriptRecord>> RemoveDesignationOverlaps(IReadOnlyList<ICaseRecord> records, bool saveChanges, ICaseContext caseContext)
    {
        if (records.Count == 0)
        {
            return new List<IScriptRecord>();
        }

        var mediaRecords = new List<IMediaRecord>();
        foreach (var rec in records)
        {
            switch (rec)
            {
                // Add scripts with designations
                case IScriptRecord { HasChildren: true }:
                case ISceneRecord { Attachment: Designation }:
                    mediaRecords.Add((rec as IMediaRecord)!);
                    break;

                // Add a notebook for designations or a script containing designations
                case Notebook n when n.Attachment is IScriptRecord { HasChildren: true } ||
                                     (n.Attachment as ISceneRecord)?.Attachment is Designation:
                {
                    var mediaRec = ((Notebook)rec).Attachment;
                    if (mediaRec != null)
                    {
                        mediaRecords.Add(mediaRec);
                    }
                    break;
                }
            }
        }

        var vm = _removeOverlappingDesignationsModelFactory(caseContext);
        // Saving is left to the dialog unless saveChanges is false.
        vm.DoNotSave = !saveChanges;
        vm.Records = mediaRecords.ToReadOnly();

        if (await vm.ShowDialog() != DialogResult.Yes)
        {
            throw new OperationCanceledException();
        }

        // Returns the scripts the dialog changed.
        return vm.ScriptsWithOverlapsRemoved.ToList();
    }

    /// <summary>
    /// This is the end of the line for updating an existing designation.
    /// </summary>
    /// <returns>True if the save succeeded, false otherwise.</returns>
    public async Task<bool> UpdateDesignation(Designation designation, IReadOnlyList<TranscriptLine> lines, bool doNotConfirmLinkRange, IRepositoryReadWriteContext repo)
    {
        // Expects lines in page/line order: the first and last lines become the new range ends.
        Guard.IsTrue(lines.Count > 0, "hasLines");
        var firstLine = lines[0];
        var lastLine = lines[^1];
        // Both ends must fall inside the segment's own page/line range. Otherwise a warning is
        // shown and false is returned before anything changes.
        var parentRange = designation.Parent!.Limit.PageLineRange;
        if (!parentRange.Contains(firstLine.PageLine))
        {
            var msg = $"The start page/line must fall between {parentRange.Begin.PageLineText} and {parentRange.End.PageLineText}.";
            await NavigationService.ShowWarningDialog(msg, "Invalid Start Page/Line");
            return false;
        }

        if (!parentRange.Contains(lastLine.PageLine))
        {
            var msg = $"The stop page/line must fall between {parentRange.Begin.PageLineText} and {parentRange.End.PageLineText}.";
            await NavigationService.ShowWarningDialog(msg, "Invalid Stop Page/Line");
            return false;
        }

        var links = designation.Children.ReadOnly;
        // Links may veto the new range unless doNotConfirmLinkRange skips the check.
        if (!doNotConfirmLinkRange && !await ConfirmLinksInRange(links, lines))
        {
            return false;
        }

        var limit = designation.Limit;
        if (limit == null)
        {
            return false;
        }

        var editedLines = designation.Attributes?.EditedLines;
        if (editedLines != null)
        {
            // Edited lines outside the new range are dropped.
            var toRemove = editedLines.Where(l => l.PageLine < firstLine.PageLine || l.PageLine > lastLine.PageLine).ToArray();
            editedLines.RemoveEach(toRemove, false);
        }

        // Times are reset only for ends whose page/line changed, so the other end keeps its time.
        if (limit.FirstPageLine != firstLine.PageLine)
        {
            limit.FirstPageLine = firstLine.PageLine;
            limit.SetBeginTime(firstLine.VideoStartTime, false);
        }

        if (limit.LastPageLine != lastLine.PageLine)
        {
            limit.LastPageLine = lastLine.PageLine;
            limit.SetEndTime(lastLine.VideoStopTime, false);
        }

        designation.CorrectTimeRangeIfInvalid();
        designation.SetMaxLineTime();
        designation.SetDefaultName();

        // Both records are saved in the caller's context. No commit happens here.
        await repo.Save(designation);
        await repo.Save(limit);
        return true;
    }

    /// <summary>
    /// Returns false when there is no limit, the range is unchanged and not forced, or no case or
    /// transcript lines are available. The range and segment barcode may already be set before a
    /// later false return. Untuned ends take new times from the transcript lines: when their line
    /// changed, or always when forced. For example, with the start tuned and only the last line
    /// changed, just the stop time is recomputed.
    /// </summary>
    public bool SetRange(Designation designation, PageLineRange pageLineRange, bool forceUpdateTimeIfUntuned)
    {
        var designationLimit = designation?.Limit;
        if (designationLimit == null)
        {
            return false;
        }

        // Ensure that the limit has a barcode ID
        var depoRange = designation?.Parent?.Limit;
        // The barcode is copied even when the method then returns false because the range is
        // unchanged.
        if (depoRange != null && depoRange.SegmentBarcodeId != designationLimit.SegmentBarcodeId)
        {
            designationLimit.SegmentBarcodeId = depoRange.SegmentBarcodeId;
        }

        var existingRange = designationLimit.PageLineRange;
        if (!forceUpdateTimeIfUntuned && existingRange == pageLineRange)
        {
            return false;
        }

        var startTuned = designationLimit.IsStartTuned;
        var stopTuned = designationLimit.IsStopTuned;

        // Update the line range
        designationLimit.PageLineRange = pageLineRange;

        var firstLineChanged = existingRange.Begin != pageLineRange.Begin;
        var lastLineChanged = existingRange.End != pageLineRange.End;

        // Bail now if we are not updating the time
        if (!forceUpdateTimeIfUntuned)
        {
            // Returns early when each end is tuned or its line did not move, since no time would
            // change.
            if ((startTuned || !firstLineChanged) && (stopTuned || !lastLineChanged))
            {
                return true;
            }
        }

        if (!OblaRoContext.Case.TryHold(out var caseContext))
        {
            return false;
        }

        using (caseContext)
        {
            // Find the lines
            if (!TranscriptExtensions.TryGetTranscriptLines(designation!, out var lines))
            {
                return false;
            }

            var firstLineIndex = lines.FindLineIndex(designationLimit.PageLineRange.Begin);
            var lastLineIndex = lines.FindLineIndex(designationLimit.PageLineRange.End);
            // A negative index means the line was not found. The new range stays, times are
            // untouched and true is still returned.
            if (firstLineIndex < 0 || lastLineIndex < 0)
            {
                return true;
            }

            var firstLine = lines[firstLineIndex];
            var lastLine = lines[lastLineIndex];

            // Update the starting time of the designation
            if (!designationLimit.IsStartTuned)
            {
                designationLimit.SetBeginTime(firstLine.VideoStartTime);
            }

            // Update the ending time of the designation
            if (!designationLimit.IsStopTuned)
            {
                designationLimit.SetEndTime(lastLine.VideoStopTime);
            }

            // The name is reset after the range has changed.
            designation!.SetDefaultName();
            return true;
        }
    }

    #endregion
}
