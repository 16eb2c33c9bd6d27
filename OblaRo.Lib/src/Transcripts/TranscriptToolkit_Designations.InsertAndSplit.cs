/*
 * Inserts designation scripts into a repository, first renaming any existing scripts with the same
 * barcode to a free "_backup" id and then pointing records that were attached to the old scripts
 * at the new ones. It also trims a designation to a line range, splits a designation and its scene
 * in two at a given line, removes lines by trimming or splitting, and switches the scroll-text and
 * hide-video flags for many designations at once. InsertScripts, SplitDesignation and the public
 * GetAvailableDesignationScriptId hold the case through OblaRoContext.Case.TryHold; when it can't
 * be held, the first two return early and the third throws. In InsertScripts the backup renaming
 * is saved before the new scripts are inserted. References are moved after the inserts, and any
 * deletion comes last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Comparers;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Utils;

namespace OblaRo.Transcripts;

public partial class TranscriptToolkit
{
	#region Insert

	/// <inheritdoc />
	public async Task InsertScripts(
		IReadOnlyList<DesignationScript> scripts,
        bool backupExistingBefore,
        IReadOnlyList<string> disallowedBackupIds,
        IRepositoryReadWriteContext repo)
	{
		// Ids of the incoming scripts with nulls dropped; they select the stored records that the
		// new scripts replace.
		var requestedScriptIds = scripts.Select(d => d.Id).WhereNotNull().ToList();

		var replacementScripts = new List<DesignationScript>();
		// Stays empty unless the replaced records are to be dropped, so the final Delete can run
		// with nothing to delete.
		var deletedScripts = ReadOnlyArray<DesignationScript>.Empty;

		if (!OblaRoContext.Case.TryHold(out var cc))
			return;
		using var caseContext = cc;

		// Loads the stored L1 media whose barcode is one of the requested ids and keeps only the
		// DesignationScript instances.
		var recordsToReplace = (await repo
			.Select<IL1Media>(new RecordRange(new L1BarcodeInFilter(requestedScriptIds.ToArray()), null)))
			.ToReadOnlyWhereOfType<DesignationScript>();

		foreach (var s in scripts)
		{
			if (recordsToReplace
				.FirstOrDefault(r => BarcodeComparer.Default.Equals(r.Id, s.Id)) is {})
				replacementScripts.Add(s);
		}

		// Renames each matched record in place, so from here recordsToReplace holds backup ids.
		// The returned map goes from backup id to original id.
		var originalIdByBackupId = await BackupScripts(recordsToReplace, disallowedBackupIds, repo);

		// Scenes of all incoming scripts. Only scene attachments that are a Designation count as
		// designations; other attachments are skipped.
		var newScenes = scripts
			.SelectMany(r => r.Children)
			.ToReadOnly();

		var newDesignations = newScenes
			.Select(r => r.Attachment as Designation)
			.WhereNotNull()
			.ToReadOnly();

		var newLimits = newDesignations
			.Select(d => d.Limit)
			.WhereNotNull()
			.ToReadOnly();

		var newLinks = newDesignations
			.SelectMany(d => d.Children)
			.ToReadOnly();

		// Null limits were filtered out above, so unequal counts mean at least one designation has
		// no Limit.
		Guard.IsTrue(newDesignations.Count == newLimits.Count, "countsAreEqual");


		// Parents are inserted before the records that refer to them: scripts, designations and
		// limits, then scenes and links.
		await repo.Insert(scripts);
		await repo.Insert(newDesignations);
		await repo.Insert(newLimits);
		// Runs after the designations are inserted. A scene records its attachment's DatabaseId as
		// text; a scene with no attachment gets a null SourceId but is still typed as Designation.
		foreach (var scene in newScenes)
		{
			scene.SourceId = scene.Attachment?.DatabaseId.ToString();
			scene.SourceType = MediaType.Designation;
		}

		await repo.Insert(newScenes);
		await repo.Insert(newLinks);

		if (recordsToReplace.Count > 0)
		{
			await UpdateReferences(recordsToReplace, scripts, originalIdByBackupId, repo);

			// When backupExistingBefore is true, the renamed records are kept under their backup
			// ids. Otherwise they are deleted once their references have moved.
			if (!backupExistingBefore)
				deletedScripts = recordsToReplace;
		}

		await repo.Delete(deletedScripts);
	}
	/// <inheritdoc />
	public async Task<string?> GetAvailableDesignationScriptId(string? id = null, bool doNotCheckDatabaseIds = false)
	{
		// Unlike InsertScripts, a missing case is an error here.
		if (!OblaRoContext.Case.TryHold(out var cc))
			throw new CaseNotAvailableException();
		using var caseContext = cc;

		// Opens a read-only repository that is disposed on return, and passes no disallowed backup
		// ids.
		using var repo = await caseContext.Repository.OpenRead();
		return await GetAvailableDesignationScriptId(id, doNotCheckDatabaseIds, null, repo);
	}

	/// <inheritdoc cref="GetAvailableDesignationScriptId(string?,bool)" />
	private static async Task<string> GetAvailableDesignationScriptId(
		string? id,
		bool doNotCheckDatabaseIds,
		IReadOnlyList<string>? disallowedBackupIds,
		IRepositoryReadContext repo)
	{
		// A blank id falls back to the prefix "DL1" and passes appendUnderscore as false. Any
		// given id passes true.
		var appendUnderscore = true;
		if (string.IsNullOrWhiteSpace(id))
		{
			id = "DL1";
			appendUnderscore = false;
		}

		disallowedBackupIds ??= Array.Empty<string>();

		var ids = new List<string>();

		// Taken ids are the stored ids sharing the prefix, unless that check is skipped, plus the
		// disallowed ids. The first id not among them is returned.
		if (!doNotCheckDatabaseIds)
			ids.AddRange(await BarcodeHelper.GetIdsWithMatchingPrefix(id, repo));

		ids.AddRange(disallowedBackupIds);

		return BarcodeHelper.GetFirstAvailableId(id, ids, appendUnderscore);
	}

	private static async Task<Dictionary<string, string>> BackupScripts(
		IReadOnlyList<DesignationScript> records,
        IReadOnlyList<string> disallowedBackupIds,
        IRepositoryReadWriteContext repo)
	{
		// Example: a record "S1" gets an id from the prefix "S1_backup", and the map becomes {
		// that id: "S1" }.
		var originalIdByBackupId = new Dictionary<string, string>();

		if (records.Count > 0)
		{
			foreach (var r in records)
			{
				var newId =
					await TranscriptToolkit.GetAvailableDesignationScriptId(r.Id + "_backup", false,
						disallowedBackupIds, repo);

				originalIdByBackupId.Add(newId, r.Id);
				// Only the in-memory id changes here; all renamed records are saved by the single
				// Update after the loop.
				r.Id = newId;
			}

			await repo.Update(records);
		}

		return originalIdByBackupId;
	}

	private static async Task UpdateReferences(
		IReadOnlyArray<DesignationScript> recordsToReplace,
		IReadOnlyList<DesignationScript> allRecords,
		Dictionary<string, string> originalIdByBackupId,
		IRepositoryReadWriteContext repo)
	{
		if (recordsToReplace.Count == 0)
			return;

		foreach (var r in recordsToReplace)
		{
			// r.Id now holds the backup id, so the map recovers the original id that the incoming
			// script carries.
			var originalId = originalIdByBackupId.TryGetValue(r.Id, out var value) ? value : "";
			// BarcodeComparer decides which incoming script replaces the old record. An old record
			// with no match keeps its references.
			var replacementScript = allRecords.FirstOrDefault(d =>
				BarcodeComparer.Default.Equals(d.Id, originalId));

			if (replacementScript == null)
				continue;

			// The same filter on the old record's DatabaseId finds both L2 and L4 media attached
			// to it.
			var idRange = new RecordRange(new MediaAttachmentDatabaseIdInFilter(r.DatabaseId), null);
			var referencingL2 = (await repo
				.Select<IL2Media>(idRange))
				.ToReadOnly<IRecordWithAttachment>();
			var referencingL4 = (await repo
				.Select<IL4Media>(idRange))
				.ToReadOnly<IRecordWithAttachment>();

			var notebookIdRange = new RecordRange(
				new NotebookAttachmentDatabaseIdInFilter(r.DatabaseId),
				null);

			var referencingNotebooks = await repo.Select<Notebook>(notebookIdRange);

			if (referencingL2.Count > 0)
			{
				foreach (var l2 in referencingL2)
					l2.Attachment = replacementScript;

				await repo.Update(referencingL2);
			}

			if (referencingL4.Count > 0)
			{
				foreach (var l4 in referencingL4)
					l4.Attachment = replacementScript;

				await repo.Update(referencingL4);
			}

			if (referencingNotebooks.Count > 0)
			{
				// Only notebooks that require an attachment are repointed and renamed to the
				// replacement's DatabaseId, yet every selected notebook is passed to Update.
				foreach (var notebook in referencingNotebooks
					.Where(n => n.IsAttachmentRequired))
				{
					notebook.Attachment = replacementScript;
					notebook.Name = replacementScript.DatabaseId.ToString();
				}

				await repo.Update(referencingNotebooks);
			}
		}
	}
	#endregion

	#region Split

	/// <inheritdoc />
	public Task<bool> UpdateDesignation(
		Designation designation,
		PageLineRange range,
		IRepositoryReadWriteContext repo)
	{
		// Zero offsets keep the range exactly as given.
		return UpdateDesignation(designation, range, 0, 0, repo);
	}

	/// <inheritdoc cref="UpdateDesignation(OblaRo.Models.Designation,OblaRo.PageLineRange,OblaRo.Data.IRepositoryReadWriteContext)" />
	/// <param name="offsetFromFirst">The number of lines to offset the range from the first line.</param>
	/// <param name="offsetFromLast">The number of lines to offset the range from the last line.</param>
	public async Task<bool> UpdateDesignation(
		Designation designation,
		PageLineRange range,
		int offsetFromFirst,
		int offsetFromLast,
		IRepositoryReadWriteContext repo)
	{
		if (!designation.TryGetTranscriptLines(out var allLines))
			throw new Exception("Failed to load transcript lines.");

		// Offsets shift the found indexes. Example: a begin at index 10 with offsetFromFirst 1
		// starts at 11. The guard then needs 0 ≤ start ≤ end ≤ last index.
		var startIndex = allLines.FindLineIndex(range.Begin) + offsetFromFirst;
		var endIndex = allLines.FindLineIndex(range.End) + offsetFromLast;
		Guard.IsTrue(startIndex >= 0 && endIndex <= allLines.Count - 1 && startIndex <= endIndex,
			"isLinesValid");

		// Inclusive slice: start 11 and end 14 give 4 lines.
		var lines = allLines
			.Skip(startIndex)
			.Take(endIndex - startIndex + 1)
			.ToReadOnly();

		return await UpdateDesignation(designation, lines, false, repo);
	}

	/// <inheritdoc />
	public Task<ISceneRecord?> SplitDesignation(
		ISceneRecord scene,
		Designation designation,
		PageLine firstPageLineAtSplit,
		IRepositoryReadWriteContext repo)
	{
		return SplitDesignation(scene, designation, firstPageLineAtSplit, 0, 0, repo);
	}

	public async Task<ISceneRecord?> SplitDesignation(
		ISceneRecord scene,
		Designation designation,
		PageLine firstPageLineAtSplit,
		int offset,
		int removeLineCountBeforeSplit,
		IRepositoryReadWriteContext repo)
	{
		Guard.IsNotNull(scene);
		Guard.IsNotNull(designation);

		if (!OblaRoContext.Case.TryHold(out var cc))
			return null;
		using var caseContext = cc;

		// Lines are loaded from the designation's grandparent, not from the designation itself.
		if (!designation.Parent.Parent.TryGetTranscriptLines(out var allLines))
			throw new Exception("Failed to load transcript lines.");

		var script = scene.Parent;
		Guard.IsNotNull(script);

		// Children must be loaded so IndexOf can find the scene; the guard below fails if the
		// scene isn't in its script.
		await script.LoadChildren(caseContext.Repository);

		var limit = designation.Limit;
		var segment = designation.Parent;
		var splitIndex = script.Children.IndexOf(scene);

		Guard.IsNotNull(limit);
		Guard.IsNotNull(segment);
		Guard.IsBetween(0, script.ChildCount - 1, splitIndex);

		// The bottom half runs from the split line plus offset to the limit's last line. A start
		// of at least 1 leaves room for a top half.
		var bottomStartIndex = allLines.FindLineIndex(firstPageLineAtSplit) + offset;
		var bottomEndIndex = allLines.FindLineIndex(designation.Limit.LastPageLine);
		Guard.IsBetween(1, allLines.Count - 1, bottomStartIndex, "bottomNewStart");

		var topStartIndex = allLines.FindLineIndex(designation.Limit.FirstPageLine);
		var topEndIndex = bottomStartIndex - removeLineCountBeforeSplit - 1;
		Guard.IsBetween(0, allLines.Count - 2, topEndIndex, "topNewStop");
		var topLines = allLines.Skip(topStartIndex)
			.Take(topEndIndex - topStartIndex + 1)
			.ToReadOnly();

		var bottomLines = allLines.Skip(bottomStartIndex)
			.Take(bottomEndIndex - bottomStartIndex + 1)
			.ToReadOnly();

		// Also catches a top start that lies past the top end.
		if (topLines.Count == 0 || bottomLines.Count == 0)
			throw new ArgumentException("The split specified would create an empty list.");

		var bottomFirstLine = bottomLines[0];

		// Links are divided by the page line of the bottom half's first line.
		var links = designation.Children.Where(d => d.PageLine < bottomFirstLine.PageLine)
			.ToReadOnly();
		var bottomLinks = designation.Children.Where(d => d.PageLine >= bottomFirstLine.PageLine)
			.ToReadOnly();

		// Links outside the page-line span of their new half must be confirmed. A refusal returns
		// null before anything is changed.
		var linksOutOfRange = GetLinksOutOfRange(links, topLines);
		var bottomLinksOutOfRange = GetLinksOutOfRange(bottomLinks, bottomLines);
		var allLinksOutOfRange = linksOutOfRange.Concat(bottomLinksOutOfRange).ToList();
		var confirmedLinks = await ConfirmLinksOutOfRange(allLinksOutOfRange);
		if (!confirmedLinks)
			return null;

		// Edited lines
		var editedLines = designation.Attributes?.EditedLines;
		// Copies the edited lines so the bottom designation gets its own list rather than sharing
		// the top's.
		if (editedLines != null && editedLines.Count > 0)
			editedLines = new List<TranscriptLine>(editedLines);

		// Change notifications from the script stay suspended until this scope is disposed when
		// the method ends.
		using var sus1 = ((INotify)script).BeginNotifySuspensionScope();

		await segment.LoadChildren(repo);

		// The top half reuses the existing designation. The bottom half is a new child of the
		// segment with a cloned limit.
		var top = designation;
		var bottom = segment.CreateChild();
		bottom.Limit = (Limit)limit.Clone(true, true);

		// Moved links are taken off the top before it is updated to its shorter line list.
		top.Children.RemoveRange(bottomLinks);
		await UpdateDesignation(top, topLines, true, repo);

		bottom.Children.AddRange(bottomLinks);
		// The bottom half inherits a clone of the top's attributes, with the copied edited lines
		// set on it.
		bottom.Attributes = top.Attributes?.Clone(true);
		bottom.GetAttributes().EditedLines = editedLines;
		segment.Children.Add(bottom);
		await UpdateDesignation(bottom, bottomLines, true, repo);

		await repo.Update(bottomLinks);
		await repo.Save(segment);

		// The new scene shows the bottom designation. It starts from the app defaults, then copies
		// the original scene's attributes and wait time.
		var bottomScene = (ISceneRecord)script.CreateChild();
		bottomScene.SetDefaults(OblaRoContext.AppSettings);
		bottomScene.Attachment = bottom;

		((ICanCopyTo<ISceneAttributes>?)scene.Attributes)?.CopyTo(bottomScene.GetAttributes(), true);
		bottomScene.WaitSeconds = scene.WaitSeconds;

		// Placed right after the original scene. ReassignDisplayOrder returns the scenes whose
		// order changed, and those are saved.
		script.Children.Insert(splitIndex + 1, bottomScene);
		var updated = script.Children.ReassignDisplayOrder();

		await repo.Save(bottomScene);
		await repo.Save(script);
		await repo.Update(updated);

		return bottomScene;
	}

	public List<Link> GetLinksOutOfRange(IReadOnlyList<Link> links, IReadOnlyList<TranscriptLine> lines)
	{
		Guard.IsNotNull(links);
		Guard.IsNotNull(lines);

		// No links gives an empty result. No lines makes every link out of range.
		if (links.Count == 0)
			return new List<Link>();
		if (lines.Count == 0)
			return links.ToList();

		var minPageLine = lines.Min(l => l.PageLine);
		var maxPageLine = lines.Max(l => l.PageLine);

		// Bounds are inclusive, and gaps inside the span are not checked.
		return links.Where(l => l.PageLine < minPageLine || l.PageLine > maxPageLine).ToList();
	}

	public async Task<ISceneRecord?> RemoveLines(
		ISceneRecord scene,
		Designation designation,
		PageLineRange range,
		IRepositoryReadWriteContext repo)
	{
		if (!designation.TryGetTranscriptLines(out var allLines))
			throw new Exception("Failed to load transcript lines.");

		var limit = designation?.Limit;
		if (limit == null)
			return null;

		// A removal touching the start keeps the lines after range.End (offset 1). One touching
		// the end keeps the lines before range.Begin (offset -1). Anything else splits.
		if (range.Begin <= limit.FirstPageLine)
		{
			var advanceStart = await UpdateDesignation(
				designation,
				new PageLineRange(range.End, limit.LastPageLine),
				1,
				0,
				repo);

			if (!advanceStart)
				return null;
		}
		else if (range.End >= limit.LastPageLine)
		{
			var pullEnd = await UpdateDesignation(
				designation,
				new PageLineRange(limit.FirstPageLine, range.Begin),
				0,
				-1,
				repo);

			if (!pullEnd)
				return null;
		}
		else
		{
			var removalStartIndex = allLines.FindLineIndex(range.Begin);
			var removalEndIndex = allLines.FindLineIndex(range.End);
			var count = removalEndIndex - removalStartIndex + 1;

			// Example: removing indexes 12 to 14 gives count 3. The bottom starts at index 15, and
			// the top ends at 15 − 3 − 1 = 11.
			return await SplitDesignation(scene, designation, range.End, 1, count, repo);
		}
		// Trimming keeps the original scene, while a failed update returns null.
		return scene;
	}

	#endregion

	#region Video

	/// <inheritdoc />
	public async Task<bool> SetScrollingTextVisible(
		IReadOnlyList<Designation> designations,
		bool isVisible,
		IRepositoryReadWriteContext repo)
	{
		var updated = new List<Designation>();
		foreach (var d in designations)
		{
			// Only designations whose flag differs from the request are changed and saved; null
			// attributes count as not scrolling.
			if (d.Attributes?.ScrollText == true && !isVisible)
			{
				d.GetAttributes().ScrollText = false;
				updated.Add(d);
			}
			else if (d.Attributes?.ScrollText != true & isVisible)
			{
				d.GetAttributes().ScrollText = true;
				updated.Add(d);
			}
		}

		if (updated.Count > 0)
		{
			await repo.Update(updated.AsReadOnlyArray());
			// The message is sent and true returned only when at least one designation changed.
			Messenger.Notify("Updated designations.");
			return true;
		}

		return false;
	}

	/// <inheritdoc />
	public async Task<bool> SetDesignationVideoVisible(
		IReadOnlyList<Designation> designations,
		bool isVisible,
		IRepositoryReadWriteContext repo)
	{
		var hideVideo = !isVisible;
		var updated = new List<Designation>();
		foreach (var d in designations)
		{
			// Null attributes count as video shown, so they change only when hiding is asked for.
			if ((d.Attributes?.HideVideo ?? false) != hideVideo)
			{
				d.GetAttributes().HideVideo = hideVideo;
				updated.Add(d);
			}
		}

		if (updated.Count > 0)
		{
			await repo.Update(updated.AsReadOnlyArray());
			Messenger.Notify("Updated designations.");
			return true;
		}

		return false;
	}
	#endregion

}
