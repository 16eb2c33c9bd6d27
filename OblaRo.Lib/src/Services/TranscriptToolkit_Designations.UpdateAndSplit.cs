/*
 * Edits designation records and the scenes that play them. RemoveLines either trims a designation
 * at one end through UpdateDesignation with index offsets, or cuts lines from the middle through
 * SplitDesignation. SplitDesignation shortens the original, moves the later links into a new
 * sibling designation, and inserts a new scene right after the original scene. The id helpers find
 * unused script ids; BackupScripts moves scripts onto backup ids and returns a backup-to-original
 * map, and UpdateReferences uses that map to repoint media and notebooks. The visibility and
 * highlighter setters write only the records whose value changed, in one update, and then send a
 * notification.
 */
using Microsoft.Extensions.Logging;
using OblaRo.Attributes;
using OblaRo.Cases;
using OblaRo.Collections;
using OblaRo.Comparers;
using OblaRo.Communication;
using OblaRo.Communication.Models;
using OblaRo.Data;
using OblaRo.IO;
using OblaRo.Messaging;
using OblaRo.Models;
using OblaRo.Models.Attributes;
using OblaRo.Models.Dto;
using OblaRo.Models.Dto.Results;
using OblaRo.Models.Enums;
using OblaRo.Models.Exceptions;
using OblaRo.Models.Interfaces;
using OblaRo.Models.Messaging;
using OblaRo.Models.Properties;
using OblaRo.Models.Utilities;
using OblaRo.OfficeIntegration.Chrome;
using OblaRo.Reporting;
using OblaRo.Reporting.Scripts;
using OblaRo.Services;
using OblaRo.Uploading;
using OblaRo.Utils;
using OblaRo.Views;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Data;
using System.Text.RegularExpressions;
using TrialDirectorInspector;
using TrialStatsReports;

namespace OblaRo.Services;

using ChildTimeDictionary = Dictionary<int, (ChildRecord Child, int StartTime, int Duration, int EndTime)>;

public partial class TranscriptToolkit
{
    #region Update Designation

    /// <summary>
    /// Throws CaseNotAvailableException when the case cannot be held, rather than returning a
    /// value.
    /// </summary>
    public async Task<string> GetAvailableDesignationScriptId(string id = null, bool doNotCheckDatabaseIds = false)
    {
        if (!OblaRoContext.Case.TryHold(out var heldContext))
        {
            throw new CaseNotAvailableException();
        }

        using var caseContext = heldContext;
        // The repository is declared after the case context, so it is disposed first; the context
        // stays held until the lookup has finished.
        using var repo = await caseContext.Repository.OpenRead();
        return await GetAvailableDesignationScriptId(id, doNotCheckDatabaseIds, null, repo);
    }

    /// <summary>
    /// Builds the list of taken ids from database ids that share the prefix, unless
    /// doNotCheckDatabaseIds is set, plus the caller's disallowed ids.
    /// BarcodeHelper.GetFirstAvailableId then picks the free id from that list.
    /// </summary>
    private static async Task<string> GetAvailableDesignationScriptId(string id, bool doNotCheckDatabaseIds, IReadOnlyList<string> disallowedBackupIds, IRepositoryReadContext repo)
    {
        // Find next available autogen id to avoid conflicts with source and target
        var appendUnderscore = true;
        // With no requested id the search starts from "DL1" and passes false for the underscore
        // flag; a caller-supplied id passes true.
        if (string.IsNullOrWhiteSpace(id))
        {
            id = "DL1";
            appendUnderscore = false;
        }

        // A null list becomes empty so that the AddRange below can run.
        if (disallowedBackupIds == null)
        {
            disallowedBackupIds = Array.Empty<string>();
        }

        var ids = new List<string>();
        if (!doNotCheckDatabaseIds)
        {
            ids.AddRange(await BarcodeHelper.GetIdsWithMatchingPrefix(id, repo));
        }

        // Disallowed ids are excluded even when the database check is skipped.
        ids.AddRange(disallowedBackupIds);

        return BarcodeHelper.GetFirstAvailableId(id, ids, appendUnderscore);
    }

    /// <summary>
    ///     Creates backup copies of existing DesignationScript records with new ids and
    ///     replaces their ids with temporary ids to prevent id conflicts during the update process.
    /// </summary>
    /// <param name="repo">The repo to work with.</param>
    /// <returns>
    ///     Key is temporary id. Value is original id.
    /// </returns>
    private static async Task<Dictionary<string, string>> BackupScripts(IReadOnlyList<DesignationScript> records, IReadOnlyList<string> disallowedBackupIds, IRepositoryReadWriteContext repo)
    {
        // Keys are the new backup ids and values the original ids; UpdateReferences later looks
        // records up by their current id to find the original.
        var originalIdByBackupId = new Dictionary<string, string>();
        // An empty input returns an empty map and writes nothing.
        if (records.Count > 0)
        {
            foreach (var r in records)
            {
                // Each record's id is changed only in memory inside the loop. For a record with id
                // "A12", the search starts from "A12_backup". All renamed records are written
                // together after the loop.
                var tempId = await GetAvailableDesignationScriptId(r.Id + "_backup", false, disallowedBackupIds, repo);
                originalIdByBackupId.Add(tempId, r.Id);
                r.Id = tempId;
            }

            await repo.Update(records);
        }

        return originalIdByBackupId;
    }

    /// <summary>
    ///     Updates records that refer to the old DesignationScript with the replacement copy.
    /// </summary>
    private static async Task UpdateReferences(IReadOnlyArray<DesignationScript> recordsToReplace, IReadOnlyList<DesignationScript> allRecords, Dictionary<string, string> originalIdByBackupId, IRepositoryReadWriteContext repo)
    {
        // With nothing to replace, no queries are run.
        if (recordsToReplace.Count == 0)
        {
            return;
        }

        foreach (var r in recordsToReplace)
        {
            // r.Id is expected to be a backup id from BackupScripts, so the map gives back the
            // original id. A record missing from the map gets an empty id instead.
            var originalId = originalIdByBackupId.TryGetValue(r.Id, out var id) ? id : "";
            // The replacement is the record in allRecords that now holds the original id, compared
            // with BarcodeComparer.Default.
            var replacementScript = allRecords.FirstOrDefault(d => BarcodeComparer.Default.Equals(d.Id, originalId));
            if (replacementScript != null)
            {
                // References are found by the old record's DatabaseId, not its id string, so the
                // rename done by BackupScripts does not hide them.
                var idRange = new RecordRange(new MediaAttachmentDatabaseIdInFilter([r.DatabaseId]));
                var referencingL2 = ReadOnlyArray.ToReadOnly<IRecordWithAttachment>(await repo.Select<IL2Media>(idRange));
                var referencingL4 = ReadOnlyArray.ToReadOnly<IRecordWithAttachment>(await repo.Select<IL4Media>(idRange));
                var nbIdRange = new RecordRange(new NotebookAttachmentDatabaseIdInFilter([r.DatabaseId]));
                var referencingNotebooks = await repo.Select<Notebook>(nbIdRange);

                if (referencingL2.Count > 0)
                {
                    foreach (var m in referencingL2)
                    {
                        m.Attachment = replacementScript;
                    }

                    await repo.Update(referencingL2);
                }

                if (referencingL4.Count > 0)
                {
                    foreach (var m in referencingL4)
                    {
                        m.Attachment = replacementScript;
                    }

                    await repo.Update(referencingL4);
                }

                if (referencingNotebooks.Count > 0)
                {
                    // Only notebooks that require an attachment are repointed and renamed to the
                    // replacement's DatabaseId. Every selected notebook is still passed to Update.
                    foreach (var nb in referencingNotebooks.Where(n => n.IsAttachmentRequired))
                    {
                        nb.Attachment = replacementScript;
                        nb.Name = replacementScript.DatabaseId.ToString();
                    }

                    await repo.Update(referencingNotebooks);
                }
            }
        }
    }

    /// <summary>
    /// Uses the range as given, with no offset at either end.
    /// </summary>
    public Task<bool> UpdateDesignation(Designation designation, PageLineRange range, IRepositoryReadWriteContext repo)
    {
        return UpdateDesignation(designation, range, 0, 0, repo);
    }

    /// <summary>
    /// The offsets move the found line indices, so one end of the range can be excluded. For
    /// example, RemoveLines passes +1 at the start to drop the line at range.End. If range.End is
    /// at index 4 and the last line at index 9, the kept lines are indices 5 through 9, five lines.
    /// </summary>
    public async Task<bool> UpdateDesignation(Designation designation, PageLineRange range, int offsetFromFirst, int offsetFromLast, IRepositoryReadWriteContext repo)
    {
        if (!designation.TryGetTranscriptLines(out var parentLines))
        {
            throw new Exception("Failed to load transcript lines.");
        }

        // Get the transcript lines
        var beginIndex = parentLines.FindLineIndex(range.Begin) + offsetFromFirst;
        var endIndex = parentLines.FindLineIndex(range.End) + offsetFromLast;
        // Both indices must lie inside the transcript and must not be inverted, or the Guard
        // fails. The Take count end - begin + 1 makes the range inclusive at both ends.
        var isLinesValid = beginIndex >= 0 && endIndex <= parentLines.Count - 1 && beginIndex <= endIndex;
        Guard.IsTrue(isLinesValid, nameof(isLinesValid));
        var lines = ReadOnlyArray.ToReadOnly(parentLines.Skip(beginIndex).Take(endIndex - beginIndex + 1));

        // Update the designation with the transcript lines
        return await UpdateDesignation(designation, lines, false, repo);
    }

    /// <summary>
    /// Splits with no offset and removes no lines before the split point.
    /// </summary>
    public Task<ISceneRecord> SplitDesignation(ISceneRecord scene, Designation designation, PageLine firstPageLineAtSplit, IRepositoryReadWriteContext repo)
    {
        return SplitDesignation(scene, designation, firstPageLineAtSplit, 0, 0, repo);
    }

    /// <summary>
    ///     Splits the designation and creates link-ups.
    /// </summary>
    /// <param name="scene">Scene responsible for the designation being played.</param>
    /// <param name="designation">Designation to split.</param>
    /// <param name="firstPageLineAtSplit">First page/line in new designation.</param>
    /// <param name="offset">Offset for resplitting an already split designation (split a split).</param>
    /// <param name="repo">Repository to read/write.</param>
    public async Task<ISceneRecord> SplitDesignation(ISceneRecord scene, Designation designation, PageLine firstPageLineAtSplit, int offset, int removeLineCountBeforeSplit, IRepositoryReadWriteContext repo)
    {
        Guard.IsNotNull(scene, nameof(scene));
        Guard.IsNotNull(designation, nameof(designation));

        // Unlike GetAvailableDesignationScriptId, an unavailable case returns null here instead of
        // throwing. The held context is disposed in the finally block, after every save below.
        if (!OblaRoContext.Case.TryHold(out var caseContext))
        {
            return null;
        }

        try
        {
            // The transcript lines come from the designation's grandparent, and all indices below
            // refer to that list.
            if (!designation.Parent.Parent.TryGetTranscriptLines(out var parentLines))
            {
                throw new Exception("Failed to load transcript lines.");
            }

            var limit = designation.Limit;
            var segment = designation.Parent;
            var script = scene.Parent;
            // The scene's position in the script decides where the new scene is inserted, and the
            // Guard requires the scene to be one of the script's children.
            var splitIndex = script.Children.IndexOf(scene);

            Guard.IsNotNull(limit);
            Guard.IsNotNull(segment);
            Guard.IsNotNull(script);
            Guard.IsBetween(0, script.ChildCount - 1, splitIndex);

            // split off bottom half
            var bottomNewStart = parentLines.FindLineIndex(firstPageLineAtSplit) + offset;
            var bottomNewStop = parentLines.FindLineIndex(designation.Limit.LastPageLine);
            Guard.IsBetween(1, parentLines.Count - 1, bottomNewStart);

            // split off top half
            var topNewStart = parentLines.FindLineIndex(designation.Limit.FirstPageLine);
            // The removed lines sit just before the bottom start. For example, with the bottom
            // starting at index 20 and 3 lines removed, the top ends at index 16 and indices 17
            // through 19 are dropped.
            var topNewStop = bottomNewStart - removeLineCountBeforeSplit - 1;
            Guard.IsBetween(0, parentLines.Count - 2, topNewStop);
            var topLines = ReadOnlyArray.ToReadOnly(parentLines.Skip(topNewStart).Take(topNewStop - topNewStart + 1));
            var bottomLines = ReadOnlyArray.ToReadOnly(parentLines.Skip(bottomNewStart).Take(bottomNewStop - bottomNewStart + 1));

            // A start past the stop gives Take a zero or negative count, which yields no lines.
            // Such a split is rejected here, before any record changes.
            if (topLines.IsEmpty || bottomLines.IsEmpty)
            {
                throw new ArgumentException("The split specified would create an empty list.");
            }

            var bottomFirstLine = bottomLines[0];

            // Group by line position
            var linksByPosition = ReadOnlyArray.ToReadOnly(designation.Children.Where(d => d.PageLine < bottomFirstLine.PageLine));

            // Assign ranges
            var bottomLinks = ReadOnlyArray.ToReadOnly(designation.Children.Where(d => d.PageLine >= bottomFirstLine.PageLine));
            var topLinksOutOfRange = GetLinksOutOfRange(linksByPosition, topLines);
            var bottomLinksOutOfRange = GetLinksOutOfRange(bottomLinks, bottomLines);
            var linksOutOfRange = topLinksOutOfRange.Concat(bottomLinksOutOfRange).ToList();
            // Links that would fall outside their new half are collected first. A false
            // confirmation returns null before anything is modified.
            if (!await ConfirmLinksOutOfRange(linksOutOfRange))
            {
                return null;
            }

            // Preserve edited transcript lines
            var editedLines = designation.Attributes?.EditedLines;
            if (editedLines is { Count: > 0 })
            {
                editedLines = new List<TranscriptLine>(editedLines);
            }

            // Lock the dep segment while we want to update it
            using var sus1 = ((INotify)script).BeginNotifySuspensionScope(false);
            // The segment's children are loaded before the new child is added to them.
            await segment.LoadChildren(repo);

            // Update the top (old) designation
            var top = designation;
            // The original limit is cloned for the bottom before UpdateDesignation changes the
            // top's range.
            var bottom = segment.CreateChild();
            bottom.Limit = (Limit)limit.Clone(true, true);
            top.Children.RemoveRange(bottomLinks);
            await UpdateDesignation(top, topLines, true, repo);

            // Update the bottom (new) designation - move links, update limit
            bottom.Children.AddRange(bottomLinks);
            // Attributes are cloned from the top after its update; the edited lines are then
            // replaced with the copy made above.
            bottom.Attributes = top.Attributes?.Clone(true);
            bottom.GetAttributes().EditedLines = editedLines; // Keep same edited lines as old designation
            segment.Children.Add(bottom);
            await UpdateDesignation(bottom, bottomLines, true, repo);
            // The moved links get a new parent, so they are written explicitly.
            await repo.Update(bottomLinks);

            // Save segment changes to launch required dependency events
            await repo.Save(segment);

            // Create the new scene and save it to memory
            var bottomScene = (ISceneRecord)script.CreateChild();
            bottomScene.SetDefaults(OblaRoContext.AppSettings);
            bottomScene.Attachment = bottom;
            scene.Attributes?.CopyTo(bottomScene.GetAttributes(), true);
            bottomScene.WaitSeconds = scene.WaitSeconds;
            script.Children.Insert(splitIndex + 1, bottomScene);
            // Inserting the scene shifts later scenes. The records whose display order changed are
            // written at the end.
            var updated = script.Children.ReassignDisplayOrder();

            // Save the script to launch required dependency events
            await repo.Save(bottomScene);
            await repo.Save(script);
            await repo.Update(updated);

            return bottomScene;
        }
        finally
        {
            caseContext?.Dispose();
        }
    }

    public List<Link> GetLinksOutOfRange(IReadOnlyList<Link> links, IReadOnlyList<TranscriptLine> lines)
    {
        Guard.IsNotNull(links, nameof(links));
        Guard.IsNotNull(lines, nameof(lines));

        // No links gives an empty result; no lines makes every link out of range.
        if (links.Count == 0)
        {
            return new List<Link>();
        }

        if (lines.Count == 0)
        {
            return links.ToList();
        }

        var minPageLine = lines.Min(l => l.PageLine);
        var maxPageLine = lines.Max(l => l.PageLine);

        return links.Where(l => l.PageLine < minPageLine || l.PageLine > maxPageLine ).ToList();
    }

    /// <summary>
    ///     Removes transcript lines from a designation and splits if necessary.
    /// </summary>
    /// <param name="scene">Scene responsible for the designation being played.</param>
    /// <param name="designation">Designation to remove lines from.</param>
    /// <param name="range">Title/page line range to remove.</param>
    /// <param name="repo">Repository to read/write.</param>
    public async Task<ISceneRecord> RemoveLines(ISceneRecord scene, Designation designation, PageLineRange range, IRepositoryReadWriteContext repo)
    {
        // Get the transcript lines
        if (!designation.TryGetTranscriptLines(out var parentLines))
        {
            throw new Exception("Failed to load transcript lines.");
        }

        var limit = designation?.Limit;
        if (limit == null)
        {
            return null;
        }

        // The range starts at or before the designation's first line, so lines are trimmed from
        // the start. With a limit of 3:1 to 3:25 and a removal of 3:1 to 3:4, the +1 offset keeps
        // 3:5 to 3:25.
        if (range.Begin <= limit.FirstPageLine)
        {
            // remove lines from beginning
            if (!await UpdateDesignation(designation, new PageLineRange(range.End, limit.LastPageLine), 1, 0, repo))
            {
                return null;
            }

            return scene;
        }

        // The range reaches or passes the last line, so lines are trimmed from the end. With a
        // limit of 3:1 to 3:25 and a removal of 3:20 to 3:25, the -1 offset keeps 3:1 to 3:19.
        if (range.End >= limit.LastPageLine)
        {
            // remove lines from end
            if (!await UpdateDesignation(designation, new PageLineRange(limit.FirstPageLine, range.Begin), 0, -1, repo))
            {
                return null;
            }

            return scene;
        }

        // split
        var firstPageLineAtSplit = parentLines.FindLineIndex(range.Begin);
        var removeLineCountBeforeSplit = parentLines.FindLineIndex(range.End) - firstPageLineAtSplit + 1;
        return await SplitDesignation(scene, designation, range.End, 1, removeLineCountBeforeSplit, repo);
    }

    /// <summary>
    /// Missing attributes count as scroll text being off. Only designations whose setting actually
    /// changes are written. The method returns true when at least one changed.
    /// </summary>
    public async Task<bool> SetScrollingTextVisible(IReadOnlyList<Designation> designations, bool isVisible, IRepositoryReadWriteContext repo)
    {
        // Update backing field and add to list if necessary
        var list = new List<Designation>();
        foreach (var designation in designations)
        {
            if (designation.Attributes?.ScrollText is true && !isVisible)
            {
                designation.GetAttributes().ScrollText = false;
                list.Add(designation);
            }
            else if (designation.Attributes?.ScrollText is not true && isVisible)
            {
                designation.GetAttributes().ScrollText = true;
                list.Add(designation);
            }
        }

        // Update the database
        if (list.Count > 0)
        {
            await repo.Update(list.AsReadOnlyArray());

            // Send a notification that the script was updated
            Messenger.Notify("Updated designations.");
            return true;
        }

        return false;
    }

    public async Task<bool> SetDesignationVideoVisible(IReadOnlyList<Designation> designations, bool isVisible, IRepositoryReadWriteContext repo)
    {
        var hideVideo = !isVisible;

        // Update backing field and add to list if necessary
        var list = new List<Designation>();
        foreach (var designation in designations)
        {
            // This reads as (HideVideo is true) != hideVideo, so missing attributes count as not
            // hidden, and only differing designations are changed.
            if (designation.Attributes?.HideVideo is true != hideVideo)
            {
                designation.GetAttributes().HideVideo = hideVideo;
                list.Add(designation);
            }
        }

        // Update the database
        if (list.Count > 0)
        {
            await repo.Update(list.AsReadOnlyArray());

            // Send a notification that the script was updated
            Messenger.Notify("Updated designations.");
            return true;
        }

        return false;
    }

    public async Task<bool> SetHighlighter(IReadOnlyList<Designation> designations, int highlighterId, IRepositoryReadWriteContext repo)
    {
        // Update backing field and add to list if necessary
        var list = new List<IRecord>();
        foreach (var designation in designations)
        {
            // Null designations and designations without a limit are skipped. Both the designation
            // and its limit are queued for the single update.
            var limit = designation?.Limit;
            if (limit != null && limit.HighlighterId != highlighterId)
            {
                limit.HighlighterId = highlighterId;
                list.Add(designation);
                list.Add(limit);
            }
        }

        // Update the database
        if (list.Count > 0)
        {
            await repo.Update(list.AsReadOnlyArray());

            // Send a notification that the script was updated
            var highlighter = Highlighters.FirstOrDefault(h => h.Id == highlighterId);
            if (highlighter != null)
            {
                Messenger.Notify($"Assigned highlighter: '{highlighter.Id}. {highlighter.Description}'");
            }

            return true;
        }

        return false;
    }

    /// <summary>
    /// Fills a name template from the first and last designated scenes and the deponent's name. It
    /// returns null for no scenes, a blank template, or a missing limit or deposition.
    /// </summary>
    private static string Format(IReadOnlyList<DesignationScene> scenes, string format)
    {
        if (scenes == null || scenes.Count == 0 || string.IsNullOrWhiteSpace(format))
        {
            return null;
        }

        var firstDesignation = scenes.FirstOrDefault(s => s.Attachment is Designation)?.Attachment as Designation;
        // With a single designation, the first designation serves as the last as well.
        var lastDesignation = scenes.LastOrDefault(s => s.Attachment is Designation)?.Attachment as Designation ?? firstDesignation;
        var firstLimit = firstDesignation?.Limit;
        var lastLimit = lastDesignation?.Limit;
        var deposition = firstDesignation?.Parent?.Parent;
        if (firstLimit == null || lastLimit == null || deposition == null)
        {
            return null;
        }

        var transcript = deposition.Transcript;
        Guard.IsNotNull(transcript, nameof(transcript));
        var name = format;
        var names = SplitToFirstLastName(transcript.Deponent ?? string.Empty, true);
        var first = names[0];
        var last = names[1];
        // Initials are the first character of each name part, or empty when that part is empty.
        var fi = first.Length > 0 ? first.Substring(0, 1) : string.Empty;
        var li = last.Length > 0 ? last.Substring(0, 1) : string.Empty;
        var initialPageLine = firstLimit.PageLineRange.Begin;
        var finalPageLine = lastLimit.PageLineRange.End;

        name = name.Replace("[FI]", fi);
        name = name.Replace("[LI]", li);
        name = name.Replace("[FN]", first);
        name = name.Replace("[LN]", last);

        name = name.Replace("[BPG]", initialPageLine.Page.ToString());
        name = name.Replace("[BLN]", initialPageLine.Line.ToString("00"));

        name = name.Replace("[EPG]", finalPageLine.Page.ToString());
        name = name.Replace("[ELN]", finalPageLine.Line.ToString("00"));
        return name;
    }

    #endregion Update Designation
}
