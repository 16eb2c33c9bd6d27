/*
 * Imports saved annotation DTOs in two phases and reports progress through the status, with about
 * 70% for setup and 30% for saving. In the first phase, each source's media ID is parsed and its
 * parent record is found, using a cache shared across sources. A non-zero fill rotation is copied
 * onto the parent, and then either an equivalent existing annotation is reused or a new child
 * record is created. In the second phase, the new records, their limits and every cached parent
 * are written in one read-write repository session. Shared treatment and clip media IDs are
 * resolved to database IDs, each DTO is saved to its record's file, and the changes are committed.
 * Failures for a single source are collected in the status and do not stop the remaining sources.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Comparers;
using OblaRo.Data;
using OblaRo.Drawing;
using OblaRo.Dto;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Threading;
using OblaRo.Utils;

namespace OblaRo.IO.Import
{
    /// <summary>
    /// The base class receives the sources already sorted by parsed media ID through the static
    /// GetSources overload; sources with an unparseable ID sort as the default MediaId.
    /// </summary>
    public class TreatmentMediaImport : MediaImportBase<TreatmentDto>
    {
        public TreatmentMediaImport(IReadOnlyArray<TreatmentDto> sources, IFileImport file)
            : base(GetSources(sources), file)
        {
            DisplayName = "Saved annotations";
        }

        /// <summary>
        /// Any exception in the second phase, including cancellation, is recorded in the status. In
        /// that case ImportedMedia and ImportedMediaKeys are not assigned, because they are set
        /// only at the end of the try block.
        /// </summary>
        public override async Task Import(IExecutionStatus status)
        {
            // Pairs a database ID with a source media ID. Reused records are added here during the
            // loop and new records only after insertion; the list is the lookup table for
            // resolving shared references.
            var mediaKeys = new List<MediaDatabaseKey>();
            var treatments = new List<IAnnotationRecord>();
            // Holds only newly created records, keyed by source media ID. These are the records
            // that get inserted, saved to file and reloaded.
            var insertByMediaId = new Dictionary<MediaId, IAnnotationRecord>();
            // Cache shared with FindParent so each parent is loaded once. Every parent in it is
            // updated in the repository later, even if its rotation did not change.
            var parents = new List<IAnnotateableRecord>();
            int count = 0;
            var setupStatus = status.ToRange(0.7f);

            foreach (var dto in Sources)
            {
                try
                {
                    status.ThrowIfCancellationRequested();
                    if (!MediaId.TryParse(dto.MediaId, out MediaId sourceMediaId))
                    {
                        throw new ImportException("Invalid media ID: '" + dto.MediaId + "'", File);
                    }

                    // A source whose media ID already has a key is skipped silently. Only reused
                    // records are in mediaKeys at this point, so duplicates among new records are
                    // caught by the dictionary check further down.
                    if (mediaKeys.Any(k => MediaIdComparer.Default.Equals(k.MediaId, sourceMediaId)))
                    {
                        continue;
                    }

                    var parent = await FindParent(dto, parents, status.CancellationToken);
                    if (parent is null)
                    {
                        throw new ImportException("Unable to locate parent for saved annotation: '" + dto.MediaId + "'", File);
                    }
                    var fill = dto.Media?.Style?.Fill;
                    if (fill is not null)
                    {
                        // The rotation is applied only when it has a value and is not close to
                        // zero, so an imported zero never clears a rotation already on the parent.
                        if (fill.RotationDegrees.TryGetValue(out float rotation) && !rotation.IsEquivalentToZero())
                        {
                            parent.GetAttributes().RotationDegrees = rotation;
                        }
                    }
                    // When an equivalent record exists, it is counted as imported through its
                    // existing database ID and no new child is created.
                    var result = await FindExistingAnnotationRecord(dto, parent, status.CancellationToken);
                    if (result.Treatment is not null)
                    {
                        mediaKeys.Add(new MediaDatabaseKey(result.Treatment.DatabaseId, sourceMediaId));
                        treatments.Add(result.Treatment);
                        continue;
                    }

                    var tx = (IAnnotationRecord)parent.CreateChild();
                    dto.CopyTo(tx);
                    // Links the new record to its parent through the parent's AutoId, in addition
                    // to the object reference set below.
                    tx.L2Id = parent.AutoId;
                    // When a record under this parent already has the source's media ID but was
                    // not equivalent, the copied barcode is cleared to 0.
                    if (result.IsBarcodeInUse)
                    {
                        tx.BarcodeId = 0;
                    }
                    // The display order is reset here and later written back into the DTO before
                    // it is saved.
                    tx.DisplayOrder = 0;
                    tx.Parent = parent;

                    // Adding the child to the parent's collection also updates the cached parent
                    // that later sources under the same parent receive.
                    parent.Children.Add(tx);

                    if (insertByMediaId.ContainsKey(sourceMediaId))
                    {
                        throw new ImportException($"Saved annotation with ID '{sourceMediaId}' was already added for import. There may have been conflicting IDs in the imported files.", File);
                    }
                    insertByMediaId.Add(sourceMediaId, tx);
                    treatments.Add(tx);
                }
                catch (Exception ex)
                {
                    // Any failure for this source is recorded against the file, including an
                    // ImportException or cancellation. The loop then moves on, and the source is
                    // neither reused nor inserted.
                    status.Exceptions.AddImportExceptions(ex, File);
                }
                finally
                {
                    // Progress advances even when the source failed or was skipped. With 10
                    // sources, the fourth one sets setupStatus to 4 of 10.
                    setupStatus.SetPercentComplete(count += 1, Sources.Count);
                }
            }

            try
            {
                status.ThrowIfCancellationRequested();
                var insertStatus = status.ToRange(0.3f);
                count = 0;
                using (var repo = await ImportContext.Repository.OpenReadWrite())
                {
                    // Records are inserted first, then their limits, then the parents are updated
                    // with any rotation and children changes.
                    await repo.Insert(insertByMediaId.Values.ToReadOnly());
                    // Collects the non-null Limit of each new record that has one.
                    var sharedLimits = insertByMediaId.Values.OfType<IHasLimit>().Select(h => h.Limit).WhereNotNull().ToReadOnly();
                    await repo.Insert(sharedLimits);
                    await repo.Update(parents.AsReadOnlyArray());
                    // Keys for new records are added only after the insert, so shared references
                    // below can resolve to both new and reused records.
                    foreach (var kv in insertByMediaId)
                    {
                        mediaKeys.Add(new MediaDatabaseKey(kv.Value.DatabaseId, kv.Key));
                    }

                    // Now that all of the records have been inserted, update the database IDs of the shared treatments
                    // on each annotation.
                    foreach (var kv in insertByMediaId)
                    {
                        // Finds the source DTO for this key by parsing the media ID of each source
                        // again. This DTO is the object that is modified and saved below.
                        var dto = Sources.FirstOrDefault(s => MediaId.TryParse(s.MediaId, out var m) && m == kv.Key);
                        var m2 = kv.Value;
                        // Each shared ID is looked up in mediaKeys, and entries whose resolved
                        // DatabaseId is empty are dropped. For shared IDs [A, B] where only A was
                        // imported, SharedTreatments becomes the single database ID of A.
                        if (MediaId.TryParseEach(dto.SharedTreatmentMediaIds, out var sharedTreatmentIds) && sharedTreatmentIds.Count > 0)
                        {
                            var resolved = sharedTreatmentIds.Select(s => mediaKeys.FirstOrDefault(k => k.MediaId == s).DatabaseId).Where(d => !d.IsEmpty).ToReadOnly();
                            m2.GetAttributes().SharedTreatments = resolved.ToArray();
                        }

                        if (MediaId.TryParseEach(dto.SharedClipMediaIds, out var sharedClipIds) && sharedClipIds.Count > 0)
                        {
                            var resolved = sharedClipIds.Select(s => mediaKeys.FirstOrDefault(k => k.MediaId == s).DatabaseId).Where(d => !d.IsEmpty).ToReadOnly();
                            m2.GetAttributes().SharedClips = resolved.ToArray();
                        }

                        // The DTO is changed to carry the record's own media ID and display order,
                        // so the saved file matches the inserted record.
                        dto.MediaId = m2.MediaId.ToString();
                        dto.DisplayOrder = Dto.Dto.Create(m2.DisplayOrder);

                        // Ensure basic structure is in place before loading and associated records to prevent other reads from loading invalid state
                        var path = m2.DataContext.GetAbsoluteFilePath(m2 as IRecordWithFile);
                        // The file is written before the final update and the loading of
                        // associated records.
                        XmlUtil.Save(dto, path, ImportContext.FileManager);

                        // Covers the 30% range: with 4 new records, each one adds a quarter of it.
                        insertStatus.SetPercentComplete(count += 1, insertByMediaId.Count);
                    }

                    // Update the database id references for the shared treatments
                    await repo.Update(insertByMediaId.Values.ToReadOnly());
                    await repo.CommitChanges();
                }

                // Runs after the commit in a separate read session, so the loaded associations
                // reflect the committed state.
                await ImportContext.Repository.Read(r => r.LoadAssociatedRecords(insertByMediaId.Values.ToReadOnly()));

                // ImportedMedia includes both reused and newly created records, in source order.
                ImportedMedia = treatments.AsReadOnlyArray();
                ImportedMediaKeys = mediaKeys.AsReadOnlyArray();
            }
            catch (Exception ex)
            {
                status.Exceptions.AddImportExceptions(ex, File);
            }
        }

        /// <summary>
        /// The parent's media ID is the source ID reduced to two levels, or the default ID if
        /// parsing fails. Cached parents are returned directly; a parent found in the repository is
        /// cached, but a failed lookup is not, so it repeats for the next source.
        /// </summary>
        private async Task<IAnnotateableRecord> FindParent(TreatmentDto dto, List<IAnnotateableRecord> loadedParents, CancellationToken token = default)
        {
            var parentMediaId = MediaId.TryParse(dto.MediaId, out var m) ? m.Reduce(2) : default;

            var existing = loadedParents.FirstOrDefault(p => p.MediaId == parentMediaId);
            if (existing is not null)
            {
                return existing;
            }

            var parent = await FindParent(parentMediaId.ToString(), token);
            if (parent is not null)
            {
                loadedParents.Add(parent);
            }
            return parent;
        }

        /// <summary>
        /// Takes only the first record matching the media ID and loads its children. This ensures
        /// Children is populated before new annotations are appended to it.
        /// </summary>
        private async Task<IAnnotateableRecord> FindParent(string parentBarcode, CancellationToken token = default)
        {
            using var repo = await ImportContext.Repository.OpenRead();
            var parent = (await repo.FindByMediaId(parentBarcode, new FindMediaOptions(RecordRange.First), token)).FirstOrDefault() as IAnnotateableRecord;
            if (parent is not null)
            {
                await parent.LoadChildren(repo);
            }
            return parent;
        }

        /// <summary>
        /// Reads every annotation record under the parent and keeps those whose shared annotation
        /// count matches the DTO's. It then compares them against a temporary record and drawing
        /// built from the DTO. The returned IsBarcodeInUse is computed whether or not a match is
        /// found.
        /// </summary>
        private async Task<FindAnnotationRecordResult> FindExistingAnnotationRecord(TreatmentDto dto,
            IAnnotateableRecord parent, CancellationToken token)
        {
            var source = ImportContext.Repository.GetSource<IL3Media>();
            var by = new ParentKeyFilter(source, parent.PrimaryKey);
            var range = new RecordRange(by);
            var sharedTreatmentCount = dto.SharedTreatmentMediaIds?.Length ?? 0;
            var sharedClipCount = dto.SharedClipMediaIds?.Length ?? 0;
            // For a DTO with 2 shared treatment IDs and 1 shared clip ID this is 3, and only
            // existing records with 3 shared annotations stay candidates.
            var sharedAnnotationCount = sharedTreatmentCount + sharedClipCount;
            var allRecords = (await ImportContext.Repository.Read(r => r.Select(source, range)))
                .OfType<IAnnotationRecord>()
                .ToReadOnly();

            var treatments = allRecords.Where(t => t.GetSharedAnnotationCount() == sharedAnnotationCount)
                .ToReadOnly();

            // True when any record under the parent already has the DTO's parsed media ID.
            var isIdInUse = allRecords.Any(e => MediaId.TryParse(dto.MediaId, out var m) && m == e.MediaId);
            if (!treatments.Any())
            {
                return new FindAnnotationRecordResult(null, isIdInUse);
            }

            var tx = (IAnnotationRecord)parent.CreateChild();
            tx.Parent = parent;
            dto.CopyTo(tx);

            var dwg = new MediaDrawing(new MediaRecordSet(tx, tx, parent));
            dto.CopyTo(dwg, false);

            var equivalentTreatments = new List<IAnnotationRecord>();
            foreach (var m in treatments)
            {
                if (AreEquivalent(dto, dwg, m))
                {
                    equivalentTreatments.Add(m);
                }
            }

            if (equivalentTreatments.Count == 0)
            {
                return new FindAnnotationRecordResult(null, isIdInUse);
            }

            // Only SharedTreatmentMediaIds is checked here, so a DTO with shared clips alone
            // continues to the shared comparison. Without shared treatments, an equivalent record
            // with the same media ID is preferred, otherwise the first equivalent one is used.
            if (!(dto.SharedTreatmentMediaIds?.Any() ?? false))
            {
                // There are no shared treatments so we can just look at the primary annotation id for the match
                var rec1 = equivalentTreatments.FirstOrDefault(e => MediaId.TryParse(dto.MediaId, out var m) && m == e.MediaId)
                    ?? equivalentTreatments.FirstOrDefault();
                return new FindAnnotationRecordResult(rec1, isIdInUse);
            }

            // Resolves the shared IDs to other DTOs in this import. If any shared ID has no
            // matching source, the counts differ and no record is reused.
            var sources = GetSources(dto, false);
            if (sharedAnnotationCount != sources.Count)
            {
                return new FindAnnotationRecordResult(null, isIdInUse);
            }

            // Now when shared treatments are available, it's possible that there may be two identical records, where one has
            // primary annotations A and B, and the other has primary annotations A, B, and C. So we need to verify that the
            // shared annotations are also equivalent.
            var additionalInstances = new List<IAnnotationRecord>();
            var additionalDrawings = new List<MediaDrawing>();
            // Builds a temporary record and drawing for each shared source, in the same way as for
            // the primary DTO, so they can be passed to AreEquivalent.
            for (int i = 0; i < sources.Count; i++)
            {
                var sharedSource = sources[i];
                var additionalInstance = (IAnnotationRecord)parent.CreateChild();
                additionalInstance.Parent = parent;
                sharedSource.CopyTo(additionalInstance);
                additionalInstances.Add(additionalInstance);
                var additionalInstanceMediaDrawing = new MediaDrawing(new MediaRecordSet(additionalInstance, additionalInstance, parent));
                sharedSource.CopyTo(additionalInstanceMediaDrawing, false);

                additionalDrawings.Add(additionalInstanceMediaDrawing);
            }

            var results = new List<IAnnotationRecord>();
            // Each candidate must match every shared source in order: shared source i is compared
            // with entry i + 1 of the candidate's SharedAnnotations.
            foreach (var m in treatments)
            {
                bool foundMatch = true;
                for (int i = 0; i < additionalInstances.Count && i <= m.SharedAnnotations.Count; i++)
                {
                    // We currently don't check whether the shared annotation IDs are the same across the records.
                    // It's sufficient to just verify that they are equivalent.
                    if (!AreEquivalent(sources[i], additionalDrawings[i], m.SharedAnnotations[i + 1]))
                    {
                        foundMatch = false;
                        break;
                    }
                }
                if (foundMatch)
                {
                    results.Add(m);
                }
            }

            if (results.Count == 0)
            {
                return new FindAnnotationRecordResult(null, isIdInUse);
            }

            // As in the unshared case, a match with the DTO's own media ID is preferred over the
            // first result.
            var rec2 = results.FirstOrDefault(e => MediaId.TryParse(dto.MediaId, out var m) && m == e.MediaId)
                ?? results.FirstOrDefault();
            return new FindAnnotationRecordResult(rec2, isIdInUse);
        }

        // Somewhat expensive logic that checks whether two records are conceptually equivalent, ignoring certain data that
        // would be expected to be unique between them
        private bool AreEquivalent(TreatmentDto imported, MediaDrawing importedDrawing, IAnnotationRecord existing)
        {
            // The checks run from cheapest to most detailed and return false at the first
            // difference. Any exception is logged as a warning and treated as not equivalent.
            try
            {
                var parent = existing.Parent as IMediaSourceRecord;
                var existingDrawing = new MediaDrawing(new MediaRecordSet(existing, existing, parent));
                TreatmentDto existingDto = null;
                // The existing DTO is loaded from the record's file only when the path is found.
                // Otherwise existingDto stays null, which gives a null layout and a false
                // content-lock flag below.
                if (existing.TryFindExistingMediaPath(out var path, existing.DataContext))
                {
                    existingDto = XmlUtil.Load<TreatmentDto>(path);
                    existingDto.CopyTo(existingDrawing, false);
                }

                // The imported media type must be set and equal to the existing record's type.
                if (!imported.MediaType.TryGetValue(out MediaType type) || type != existing.MediaType)
                {
                    return false;
                }

                if (existing is IClipRecord clip && type == MediaType.Clip)
                {
                    var range = clip.TimeRange;
                    var limit = imported.Limit;
                    // For clips, the start and stop seconds must each be within 0.01 of the
                    // existing record's time range.
                    bool beginMatch = range.Begin.TotalSeconds.IsEquivalent(limit?.StartTime, Tolerance.Offset(0.01f));
                    bool endMatch = range.End.TotalSeconds.IsEquivalent(limit?.StopTime, Tolerance.Offset(0.01f));
                    if (!beginMatch || !endMatch)
                    {
                        return false;
                    }
                }

                // Both sides are reduced to two levels and made distinct, then compared by
                // position. Imported IDs are ordered with treatments first and clips second, so
                // the same set in a different order does not match.
                var currentMediaIds = existing.GetSharedMediaIds().SelectDistinctToArray(i => i.Reduce(2));
                var importTreatmentMediaIds = imported.SharedTreatmentMediaIds?.Select(i => MediaId.TryParse(i, out var m) ? m.Reduce(2) : (MediaId?)null)
                    .WhereHasValue()
                    .Distinct(MediaIdComparer.Default)
                    .ToArray() ?? Array.Empty<MediaId>();
                var importClipMediaIds = imported.SharedClipMediaIds?.Select(i => MediaId.TryParse(i, out var m) ? m.Reduce(2) : (MediaId?)null)
                    .WhereHasValue()
                    .Distinct(MediaIdComparer.Default)
                    .ToArray() ?? Array.Empty<MediaId>();

                var importedMediaIds = importTreatmentMediaIds.Concat(importClipMediaIds).ToArray();

                if (currentMediaIds.Length != importedMediaIds.Length)
                {
                    return false;
                }

                for (int i = 0; i < currentMediaIds.Length; i++)
                {
                    var l = currentMediaIds[i];
                    var r = importedMediaIds[i];
                    if (l != r)
                    {
                        return false;
                    }
                }
                // Two null layouts count as equal. A null existing layout beside a non-null
                // imported one fails, and otherwise the layouts must match within 0.01.
                var currentLayout = existingDto?.ParentLayout?.Create();

                // Check that the layouts are equivalent
                if (currentLayout is null && importedDrawing.ParentLayout is null)
                {
                    // Layouts are equivalent since they're both null
                }
                else if (currentLayout is null || !currentLayout.IsEquivalent(importedDrawing.ParentLayout, Tolerance.Offset(0.01f)))
                {
                    return false;
                }

                // Check that the content locked values are equivalent
                if ((existingDto is not null && existingDto.IsPaneContentLocked.TryGetValue(out bool isContentLocked) && isContentLocked) != existingDrawing.IsParentContentLocked)
                {
                    return false;
                }

                if (!existingDrawing.IsEquivalent(importedDrawing, true, Tolerance.Offset(0.01f)))
                {
                    return false;
                }

                // Check all canvas children
                var existingChildren = existingDrawing.Children.Descendants;
                var importedChildren = importedDrawing.Children.Descendants;
                if (existingChildren.Count != importedChildren.Count)
                {
                    return false;
                }
                int count = existingChildren.Count;
                for (int i = 0; i < count; i++)
                {
                    if (!existingChildren[i].IsEquivalent(importedChildren[i]))
                    {
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warning("Exception while checking existing annotation: " + ex.Message, LogAspect.IO_Import, ex.ToString());
                return false;
            }

            return true;
        }

        /// <summary>
        /// Without shared IDs, returns the DTO alone or an empty array. Otherwise both ID lists are
        /// parsed, with a failed parse giving an empty list, and each ID is mapped to the first
        /// matching source. IDs with no matching source are dropped, and the DTO is prepended when
        /// includeDto is true.
        /// </summary>
        private IReadOnlyArray<TreatmentDto> GetSources(TreatmentDto dto, bool includeDto)
        {
            if ((dto.SharedTreatmentMediaIds is null || dto.SharedTreatmentMediaIds.Length == 0)
                && (dto.SharedClipMediaIds is null || dto.SharedClipMediaIds.Length == 0))
            {
                return includeDto ? dto.AsReadOnlyArrayOf() : ReadOnlyArray<TreatmentDto>.Empty;
            }

            var treatments = MediaId.TryParseEach(dto.SharedTreatmentMediaIds, out var tx) ? tx : ReadOnlyArray<MediaId>.Empty;
            var clipTreatments = MediaId.TryParseEach(dto.SharedClipMediaIds, out var cx) ? cx : ReadOnlyArray<MediaId>.Empty;

            var allTreatments = treatments.Concat(clipTreatments).Select(i => Sources.FirstOrDefault(s => MediaId.TryParse(s.MediaId, out var m) && m == i)).WhereNotNull().ToReadOnly();
            if (includeDto)
            {
                return allTreatments.Prepend(dto).ToReadOnly();
            }
            return allTreatments;
        }

        private static IReadOnlyArray<TreatmentDto> GetSources(IReadOnlyArray<TreatmentDto> sources)
        {
            return sources.OrderBy(s => MediaId.TryParse(s.MediaId, out var m) ? m : default, MediaIdComparer.Default).ToReadOnly();
        }

        /// <summary>
        /// Treatment is null when no existing record can be reused. IsBarcodeInUse is reported
        /// independently of that and decides whether a new record's barcode is cleared.
        /// </summary>
        private struct FindAnnotationRecordResult
        {
            public readonly bool IsBarcodeInUse;
            public readonly IAnnotationRecord Treatment;

            public FindAnnotationRecordResult(IAnnotationRecord t, bool isBarcodeInUse)
            {
                IsBarcodeInUse = isBarcodeInUse;
                Treatment = t;
            }
        }
    }
}
