/*
 * Turns selected transcript lines and designation records into playable or stored designations. It
 * can preview lines in a preview window, present them as a hidden script of one designation per
 * run of consecutive lines, merge adjacent designation scenes inside one script, and run the
 * overlap-removal dialog. It can also move a designation's page/line range and start/stop times,
 * and insert designation scripts that replace existing scripts with the same ids. Most entry
 * points hold the case context through OblaRoContext.Case.TryHold, do nothing if it cannot be
 * held, and open short-lived read or read-write repository contexts. Where records are replaced or
 * removed, new data is saved before old records are deleted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Comparers;
using OblaRo.Data;
using OblaRo.Diagnostics;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Designations;

namespace OblaRo.Services
{
    public partial class TranscriptToolkit
    {
        /// <summary>
        /// Previews the specified designation.
        /// </summary>
        /// <param name="depo"></param>
        /// <param name="lines"></param>
        /// <returns></returns>
        public async Task PreviewDesignation(Deposition depo, IReadOnlyList<ITranscriptLineViewModel> lines)
        {
            // Stays null if no segment is found for the lines, which ends the preview before any
            // window is shown.
            DepositionSegment segment = null;

            // Without a held case context there is no repository to resolve the segment from, so
            // the call ends quietly.
            if (!OblaRoContext.Case.TryHold(out var caseContext)) return;

            using (caseContext)
            {
                
                // The read-only repository is only needed to look up the segment, so it is
                // disposed before playback starts.
                using (var repo = await caseContext.Repository.OpenRead())
                    segment = await GetFirstSegment(depo, lines.ToItems(),repo);

                if (segment is null) return;

                // Keeps only lines recorded on the same video as the segment. Lines from other
                // segments are dropped, because one preview plays one segment.
                lines = lines
                    .Where(l => l.Item.VideoId == segment.BarcodeId).ToReadOnly();

                // Playback runs from the earliest start to the latest stop of the kept lines,
                // whatever order they are in.
                var beginTime = lines.Min(s => s.Item.VideoStart);
                var endTime = lines.Max(s => s.Item.VideoStop);
                
                var preview = PreviewModel;

                // An existing preview is reused only while it is shown. A null or closed preview
                // is replaced by a new one from the factory, stored, and shown before playing.
                if (preview?.IsShown != true)
                {
                    preview = _previewModelFactory();
                    PreviewModel = preview;
                    await NavigationService.Show(preview);
                }

                await preview.PlayPreview(segment, lines, beginTime, endTime);
            }
        }

        /// <summary>
        /// Publishes the specified designation (presents it to the public).
        /// </summary>
        /// <param name="depo"></param>
        /// <param name="lines"></param>
        /// <returns></returns>
        public async Task PublishImpeachment(Deposition depo, IReadOnlyList<ITranscriptLineViewModel> lines)
        {
            // Without a held case context nothing is presented, and presenting is not started
            // either.
            if (!OblaRoContext.Case.TryHold(out var caseContext)) return;

            using (caseContext)
            {
                // Presenting is started first so that the presentation content read next is the
                // active one.
                await CommandManager.Commands.Presentation.StartPresenting.Execute();

                var content = NavigationService.Presentation.PresentationContent;

                // With no lines, the whole deposition media is shown with audio and playback
                // starts at once. The undo entry falls back to the label "Transcript" when the
                // deposition has no id.
                if (lines.Count == 0)
                {
                    var change = await content.ShowMedia(depo, muteAudio: false);
                    NavigationService.Presentation.AddUndoAction(change, new UserAction(UserActionType.MediaShown, depo.Id ?? "Transcript"));

                    await content.Timeline.Play();

                    return;
                }

                // One hidden script collects a scene for each run of consecutive lines, so the
                // whole selection is presented as one script.
                var script = DataContext.CreateRecord<DesignationScript>();
                script.IsHidden = true;

                var startLineIndex = 0;
                // Each pass of the outer loop handles one run, starting at startLineIndex, until
                // every line has been placed in a run.
                while (startLineIndex <= lines.Count - 1)
                {
                    // i stays at the run's first index while endLineIndex scans forward to find
                    // where the run ends.
                    for (int i = startLineIndex, endLineIndex = startLineIndex; endLineIndex < lines.Count; endLineIndex++)
                    {
                        // A run ends at the last line, where the next line belongs to another
                        // segment barcode, or where LineIndex is not exactly one higher. Example:
                        // indexes 4, 5, 6, 9 on one segment give the runs 4–6 and 9.
                        if (endLineIndex == lines.Count - 1
                            || (lines[endLineIndex].SyncInfo.SegmentBarcodeId != lines[endLineIndex + 1].SyncInfo.SegmentBarcodeId)
                            || (lines[endLineIndex].LineIndex != lines[endLineIndex + 1].LineIndex - 1))
                        {
                            // Inclusive length. Example: i = 0 and endLineIndex = 2 gives count 3.
                            var count = endLineIndex - i + 1;

                            var designationLines = lines.Skip(i).Take(count).ToReadOnly();
                            var startTime = designationLines[0].Item.VideoStartTime;
                            var stopTime = designationLines[^1].Item.VideoStopTime;

                            // If the last line stops before the first line starts, earlier lines
                            // are tried from the second-to-last backward until one stops after the
                            // start time. If none does, the first line's stop time remains.
                            if (stopTime < startTime)
                            {
                                foreach (var line in designationLines.Reverse().Skip(1))
                                {
                                    stopTime = line.Item.VideoStopTime;
                                    if (stopTime > startTime) break;
                                }
                            }

                            DepositionSegment segment = null;

                            // Each run resolves its own segment from its first line, since runs
                            // can fall on different segments.
                            using (var repo = await caseContext.Repository.OpenRead())
                                segment = await GetFirstSegment(depo, ReadOnlyArray.AsReadOnlyArrayOfWhereNotNull(designationLines[0].Item), repo);

                            var designation = DataContext.CreateRecord<Designation>();
                            designation.Parent = segment;

                            // The designation shows exactly the run's lines as edited text and is
                            // marked read-only.
                            designation.UseEditedLinesForAllText = true;
                            designation.GetAttributes().EditedLines = designationLines.ToItems().ToList();
                            designation.GetAttributes().IsReadOnly = true;

                            // The limit covers the run's first and last page/lines and the
                            // start/stop times worked out above.
                            var limit = designation.CreateLimit();
                            limit.FirstPageLine = designationLines[0].Item.PageLine;
                            limit.LastPageLine = designationLines[^1].Item.PageLine;
                            limit.StartTime = startTime;
                            limit.StopTime = stopTime;
                            designation.Limit = limit;

                            var scene = DataContext.CreateRecord<DesignationScene>();
                            scene.Attachment = designation;

                            script.Children.Add(scene);

                            // Moves the outer loop past this run. The break then restarts the
                            // inner scan from the new start.
                            startLineIndex = endLineIndex + 1;

                            break;
                        }
                    }
                }

                // Current playback is paused before the script replaces what is shown.
                await content.Timeline.Pause();

                var impeachmentChange = await content.ShowScript(script);
                // The undo label names the deposition and the page/line of the first selected
                // line.
                var userActionName = $"Publish '{depo.Id}' from {lines[0].PageLine}";

                NavigationService.Presentation.AddUndoAction(impeachmentChange, new UserAction(userActionName));

                // Playback starts automatically only when the designation settings ask for it,
                // after a one-second delay.
                if (OblaRoContext.AppSettings.DesignationSettings.BeginPlaybackWhenPresenting)
                {
                    await Task.Delay(1000);
                    await content.Timeline.Play();
                }
            }
        }

        /// <summary>
        /// Merges designations within the specified scenes to create a single designation
        /// per continuous page and line range (within the specified scenes).
        /// The scene records must all have the same parent
        /// script record.
        /// </summary>
        /// <param name="scenes"></param>
        /// <param name="saveChanges"></param>
        /// <param name="caseContext"></param>
        /// <returns></returns>
        public async Task MergePageToPage(IReadOnlyList<ISceneRecord> scenes, bool saveChanges, ICaseContext caseContext)
        {
            // An empty list is a no-op.
            if (scenes.Count == 0) return;

            // The first scene's parent is the reference script that all other scenes are compared
            // against.
            var script = scenes[0].Parent;

            if (script is null)
            {
                Guard.Throw(new ArgumentException("Scenes must have a parent assigned.", nameof(scenes)));
                return;
            }

            // Every scene must have a parent equivalent to the reference script. A scene with no
            // parent fails the check too.
            foreach (var scene in scenes)
            {
                if (scene.Parent?.IsEquivalent(script) != true)
                {
                    Guard.Throw(new ArgumentException("Scenes must have the same parent.", nameof(scenes)));
                }
            }

            // These lists gather the records changed in memory, so they can be written in one
            // read-write context when saveChanges is true.
            var updatedDesignations = new List<Designation>();
            var updatedLimits = new List<Limit>();
            var updatedLinks = new List<Link>();
            var deletedScenes = new List<ISceneRecord>();
            // A scene is removed from this pool once another scene absorbs it, so it cannot be
            // merged twice.
            var availableForMerge = new List<ISceneRecord>(scenes);

            var didMerge = false;

            // Passes repeat until one finds nothing to merge, since a merge can make new
            // neighbours adjacent.
            do
            {
                didMerge = false;

                foreach (var scene in scenes)
                {
                    // Scenes already absorbed into another designation are skipped.
                    if (deletedScenes.Contains(scene)) continue;

                    var attachment = scene.Attachment;
                    // Only designations that have a limit and reach a transcript through their
                    // segment can absorb neighbours.
                    if (attachment is Designation designation
                        && designation.Limit is Limit limit
                        && designation.Parent?.Parent?.Transcript is not null)
                    {
                        // Keeps absorbing neighbours until none is left. isMergeBefore tells
                        // whether the neighbour lies before or after this designation.
                        while (TryFindMergeable(scene, availableForMerge,
                            out var toMergeScene, out var isMergeBefore))
                        {
                            // The candidate leaves the pool even when it turns out not to be a
                            // designation with a limit.
                            availableForMerge.Remove(toMergeScene);
                            attachment = toMergeScene.Attachment;

                            if (attachment is Designation toMergeDesignation
                                && toMergeDesignation.Limit is Limit toMergeLimit)
                            {
                                deletedScenes.Add(toMergeScene);

                                didMerge = true;

                                // Links of the absorbed designation are loaded, moved to the
                                // surviving designation, and recorded so their new parent is
                                // saved.
                                if (toMergeDesignation.ChildCount > 0)
                                {
                                    await toMergeDesignation.LoadChildren(caseContext.Repository);

                                    updatedLinks.AddRange(toMergeDesignation.Children.ReadOnly);

                                    designation.Children.AddRange(toMergeDesignation.Children.ReadOnly);
                                    toMergeDesignation.Children.Clear();
                                }

                                // A neighbour before supplies the start; a neighbour after
                                // supplies the end. Example: 10:1–10:20 absorbing 9:5–9:25 before
                                // it becomes 9:5–10:20, with that neighbour's start time and
                                // tuning flag.
                                if (isMergeBefore)
                                {
                                    limit.FirstPageLine = toMergeLimit.FirstPageLine;
                                    limit.Start = toMergeLimit.Start;
                                    limit.IsStartTuned = toMergeLimit.IsStartTuned;
                                }
                                else
                                {
                                    limit.LastPageLine = toMergeLimit.LastPageLine;
                                    limit.Stop = toMergeLimit.Stop;
                                    limit.IsStopTuned = toMergeLimit.IsStopTuned;
                                }

                                // The merged limit keeps the larger of the two maximum line times.
                                limit.MaxLineTime = Math.Max(limit.MaxLineTime, toMergeLimit.MaxLineTime);

                                 designation.SetDefaultName();
                                // A designation that absorbs several neighbours is added several
                                // times, once per merge.
                                updatedDesignations.Add(designation);
                                updatedLimits.Add(limit);
                            }
                            
                        }
                    }
                }
            }
            while (didMerge);

            // If the pool is still full, nothing was merged and nothing is changed or saved.
            if (availableForMerge.Count == scenes.Count)  return;

            // The absorbed scenes are removed from the script in memory, whether or not changes
            // are saved.
            script.Children.RemoveRange(deletedScenes.AsReadOnlyArray());

            // With saveChanges false the merged state stays in memory only, and the caller must
            // persist it.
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

                // delete after saving changes to scripts 
                if (deletedScenes.Count > 0)
                {
                    // Absorbed scenes are deleted as records only after the script has been
                    // committed, and without a confirmation prompt.
                    await CommandManager.Commands.DeleteRecords.Execute(new DeleteRecordsCommandParameter()
                    {
                        Records = deletedScenes.AsReadOnlyArray(),
                        SuppressConfirmationPrompt = true
                    });
                }
            }
        }

        /// <summary>
        /// Removes overlaps from designations within the specified records.
        /// Returns all designation scripts in the given records and the designation
        /// scripts associated with the designations.
        /// </summary>
        /// <param name="records"></param>
        /// <param name="saveChanges"></param>
        /// <returns></returns>
        public async Task<List<IScriptRecord>> RemoveDesignationOverlaps(IReadOnlyList<ICaseRecord> records, bool saveChanges, ICaseContext caseContext)
        {
            // Returns an empty list, without showing the dialog, when no records are given.
            if (records.Count == 0) return new List<IScriptRecord>();

            var mediaRecords = new List<IMediaRecord>();

            // Collects scripts that have children, scenes attached to a designation, and notebooks
            // attached to either. All other records are ignored.
            foreach (var record in records)
            {
                switch (record)
                {
                    // Both patterns share one body, so a matching script or scene is added
                    // directly.
                    case IScriptRecord script when script.HasChildren:
                    case ISceneRecord scene when scene.Attachment is Designation:
                        mediaRecords.Add((IMediaRecord)record);
                        continue;
                    case Notebook notebook:
                        var attachment = notebook.Attachment;

                        // A notebook is skipped unless its attachment is a script with children or
                        // a scene attached to a designation.
                        if (attachment is not IScriptRecord
                            || !attachment.HasChildren)
                        {
                            if (notebook.Attachment is not ISceneRecord attachedScene
                                || attachedScene.Attachment is not Designation)
                            { continue; }
                        }

                        if ((attachment = notebook.Attachment) is not null)
                            mediaRecords.Add(attachment);

                        continue;
                }
            }

            // A new dialog model is built for this case context on each call.
            var vm = _removeOverlappingDesignationsModelFactory(caseContext);
            
            // DoNotSave is the inverse of saveChanges.
            vm.DoNotSave = !saveChanges;
            vm.Records = mediaRecords.ToReadOnly();
            
            // Any answer other than Yes throws OperationCanceledException, so callers must handle
            // cancellation.
            if (await vm.ShowDialog() != DialogResult.Yes)
                throw new OperationCanceledException();

            // cast to list to avoid reprocessing the same query each time
            // it's enumerated encase it's saved to disk.
            return vm.ScriptsWithOverlapsRemoved.ToList(); 
        }

        /// <summary>
        /// Updates the specified designation.
        /// This method does not save changes to the updated designation(s), designation limit(s),
        /// designation script(s), or to any of the modified clip limits.
        /// </summary>
        /// <param name="designation"></param>
        /// <param name="lines"></param>
        /// <param name="doNotConfirmLinkRange"></param>
        /// <returns></returns>
        public async Task<bool> UpdateDesignation(Designation designation, IReadOnlyList<TranscriptLine> lines, bool doNotConfirmLinkRange, IRepositoryReadWriteContext repo)
        {
            // At least one line is required, since the first and last lines set the new range.
            Guard.IsTrue(lines.Count > 0, "hasLines");

            var firstLine = lines[0];
            var lastLine = lines[^1];
            // Both new boundary lines must lie inside the parent segment's page/line range.
            // Otherwise a warning is shown and false is returned with nothing changed.
            var designationRange = designation.Parent.Limit.PageLineRange;

            if (!designationRange.Contains(firstLine.PageLine))
            {
                var message = $"The start page/line must fall between {designationRange.Begin.PageLineText} and {designationRange.End.PageLineText}.";
                await NavigationService.ShowWarningDialog(message, "Invalid Start Page/Line");
                return false;
            }

            if (!designationRange.Contains(lastLine.PageLine))
            {
                var message = $"The stop page/line must fall between {designationRange.Begin.PageLineText} and {designationRange.End.PageLineText}.";
                await NavigationService.ShowWarningDialog(message, "Invalid Stop Page/Line");
                return false;
            }

            var links = designation.Children.ReadOnly;

            // Unless skipped, the user must confirm the links against the new lines. Declining
            // returns false before anything changes.
            if (!doNotConfirmLinkRange
                && !await ConfirmLinksInRange(links, lines))
                return false;

            if (designation.Limit is not ILimit limit) return false;

            // update edited lines
            var attributes = designation.Attributes;
            // Edited lines outside the new first–last range are removed. Example: with edits on
            // 5:3 and 7:1, a new range of 5:1–6:25 keeps only 5:3.
            if (attributes?.EditedLines is List<TranscriptLine> editedLines)
            {
                var otherEditedLines = editedLines
                    .Where(l => l.PageLine < firstLine.PageLine || l.PageLine > lastLine.PageLine)
                    .ToArray();

                editedLines.RemoveEach(otherEditedLines, false);
            }

            // update the limit
            if (limit.FirstPageLine != firstLine.PageLine)
            {
                limit.FirstPageLine = firstLine.PageLine;
                limit.SetBeginTime(firstLine.VideoStartTime, updateCount: false);
            }

            if (limit.LastPageLine != lastLine.PageLine)
            {
                limit.LastPageLine = lastLine.PageLine;
                limit.SetEndTime(lastLine.VideoStopTime, updateCount: false);
            }

            // After the boundaries move, the time range is corrected, the maximum line time is
            // recomputed, and the name is regenerated.
            designation.CorrectTimeRangeIfInvalid();
            designation.SetMaxLineTime();
            designation.SetDefaultName();

            // Both records are written to the caller's read-write context. No CommitChanges is
            // called here.
            await repo.Save(designation);
            await repo.Save(limit);

            return true;
        }

        /// <summary>
        /// Sets the range for the specified designation ensuring that start/stop times
        /// are tuned as necessary.
        /// </summary>
        /// <param name="designation"></param>
        /// <param name="pageLineRange"></param>
        /// <returns></returns>
        public bool SetRange(Designation designation, PageLineRange pageLineRange, bool forceUpdateTimeIfUntuned)
        {
            // A designation without a limit cannot take a range, so false is returned.
            if (designation?.Limit is not ILimit limit) return false;

            // The limit's segment barcode is brought in line with the parent segment's limit
            // before the range is compared.
            if (designation?.Parent?.Limit is Limit segmentLimit)
            {
                if (segmentLimit.SegmentBarcodeId != limit.SegmentBarcodeId)
                    limit.SegmentBarcodeId = segmentLimit.SegmentBarcodeId;
            }

            var currentRange = limit.PageLineRange;
            // An unchanged range returns false unless forceUpdateTimeIfUntuned asks for the times
            // to be refreshed anyway.
            if (!forceUpdateTimeIfUntuned && currentRange == pageLineRange)
                return false;

            // The tuned flags are read before the new range is assigned.
            var isStartTuned = limit.IsStartTuned;
            var isStopTuned = limit.IsStopTuned;

            limit.PageLineRange = pageLineRange;

            var didChangeStartLine = currentRange.Begin != pageLineRange.Begin;
            var didChangeEndLine = currentRange.End != pageLineRange.End;

            // Without forcing, if every changed boundary is tuned, the range is set and the times
            // are left alone. Example: start moved but tuned, end unchanged, returns true without
            // loading lines.
            if (!forceUpdateTimeIfUntuned)
            {
                if ((isStartTuned || !didChangeStartLine) && (isStopTuned || !didChangeEndLine)) return true;
            }

            // Transcript lines are needed to derive untuned times, and reading them needs the held
            // case context.
            if (!OblaRoContext.Case.TryHold(out var caseContext)) return false;

            using (caseContext)
            {
                if (!designation.TryGetTranscriptLines(out var lines)) return false;

                var startIndex = lines!.FindLineIndex(limit.PageLineRange.Begin);
                var endIndex = lines.FindLineIndex(limit.PageLineRange.End);

                // If a boundary is not in the transcript lines, the new range stays but the times
                // are left unchanged.
                if (startIndex < 0 || endIndex < 0) return true;

                var startLine = lines[startIndex];
                var endLine = lines[endIndex];

                // Only untuned boundaries take their times from the transcript. When forced, this
                // includes boundaries whose lines did not change.
                if (!limit.IsStartTuned)
                    limit.SetBeginTime(startLine.VideoStartTime);

                if (!limit.IsStopTuned)
                    limit.SetEndTime(endLine.VideoStopTime);

                designation.SetDefaultName();
                return true;
            }
        }

        /// <summary>
        /// Inserts the specified designation records and related records into the
        /// repository. 
        /// </summary>
        /// <param name="scripts"></param>
        /// <param name="backupExistingBefore"></param>
        /// <param name="disallowedBackupIds"></param>
        /// <param name="repo"></param>
        /// <returns></returns>
        public async Task InsertScripts(IReadOnlyList<DesignationScript> scripts, bool backupExistingBefore, IReadOnlyList<string> disallowedBackupIds,
            IRepositoryReadWriteContext repo)
        {
            // Scripts without an id are left out of the lookup for existing scripts to replace.
            var scriptIds = scripts.Select(d => d.Id).WhereNotNull().ToList();

            var replacementScripts = new List<DesignationScript>();
            var deletedScripts = ReadOnlyArray<DesignationScript>.Empty;

            if (!OblaRoContext.Case.TryHold(out var caseContext)) return;

            using (caseContext)
            {
                // get the scripts for the specified script ids
                var range = new RecordRange(new L1BarcodeInFilter(scriptIds.ToArray()));
                // Existing records with the same barcode ids are read, and only designation
                // scripts among them are treated as replaceable.
                var records = await repo.Select<IL1Media>(range);
                var scriptsToReplace = records.ToReadOnlyWhereOfType<DesignationScript>();

                // collect the scripts that replace existing scripts
                foreach (var script in scripts)
                {
                    if (scriptsToReplace.FirstOrDefault(r =>
                        BarcodeComparer.Default.Equals(r.Id, script.Id)) is DesignationScript existing)
                    {
                        replacementScripts.Add(script);
                    }
                }

                // create backup copies of scripts being replaced
                var originalIdByBackupId = await BackupScripts(scriptsToReplace, disallowedBackupIds, repo);

                // gather additional items to be stored
                var newScenes = scripts.SelectMany(r => r.Children).ToReadOnly();
                // The scenes, their designations, those designations' limits and links are
                // gathered so each record type can be inserted in turn.
                var newDesignations = newScenes
                    .Select(r => r.Attachment)
                    .WhereNotNull().OfType<Designation>().ToReadOnly();

                var newLimits = newDesignations.Select(d => d.Limit).WhereNotNull().ToReadOnly();
                var newLinks = newDesignations.SelectMany(d => d.Children).ToReadOnly();

                // Every designation must have a limit, so the two lists line up one to one.
                Guard.IsTrue(newDesignations.Count == newLimits.Count, "countsAreEqual");

                // insert items to be stored
                await repo.Insert(scripts);
                await repo.Insert(newDesignations);
                await repo.Insert(newLimits);

                // Scenes are inserted after designations, and each scene's source id is taken from
                // its attachment's DatabaseId just before its own insert.
                foreach (var scene in newScenes)
                {
                    scene.SourceId = scene.Attachment?.DatabaseId.ToString();
                    scene.SourceType = MediaType.Designation;
                }

                await repo.Insert(newScenes);
                await repo.Insert(newLinks);

                // update references (notebooks) before deleting scripts
                if (scriptsToReplace.Count > 0)
                {
                    // References such as notebooks are redirected before any replaced script is
                    // deleted.
                    await UpdateReferences(scriptsToReplace, scripts, originalIdByBackupId, repo);

                    // Replaced scripts are deleted only when backupExistingBefore is false.
                    // Otherwise deletedScripts stays empty and the delete call below removes
                    // nothing.
                    if (!backupExistingBefore)
                        deletedScripts = scriptsToReplace;
                }

                // delete scripts being replaced.
                await repo.Delete(deletedScripts);
            }
        }
    }
}
