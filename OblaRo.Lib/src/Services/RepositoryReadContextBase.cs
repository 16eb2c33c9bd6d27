/*
 * Reads records and record keys from the database and links them into parent, child, attachment
 * and annotation graphs. Most record reads go through SelectInternal: it narrows the range, runs
 * the query inside Run against the current Transaction, drops records it cannot fully resolve,
 * fills parents and associated records, sorts and trims, then calls OnRecordsSelected. That last
 * step clears dirty flags and registers change notifications. Key-level queries (descendants,
 * attachments, durations, summaries) go straight to Database inside Run and return ids, not
 * records. LoadChildren, LoadDescendants and LoadAssociatedRecords build the in-memory links, and
 * LoadAssociatedRecords calls itself until newly fetched records need nothing more.
 */
namespace OblaRo.Services;

using System.Threading;
using System.Threading.Tasks;

using OblaRo.Collections;
using OblaRo.Comparers;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Threading;

/// <summary>
/// Read half of a repository context: every query runs through the base class's Run with the shared
/// Transaction, and every record it returns has been through OnRecordsSelected unless a path below
/// states otherwise.
/// </summary>
internal abstract class RepositoryReadContextBase : RepositoryContext, IRepositoryReadContext
{
    /// <summary>
    /// Each finder source wraps Select, so records found by the finder take the full select path:
    /// parents, associated records and the selection callback.
    /// </summary>
    protected RepositoryReadContextBase(DatabaseAccess access, WorkOperationBase operation, TransactionQueue transactions, Repository owner)
        : base(access, operation, transactions, owner)
    {
        Finder = new MediaFinder(
            new RecordFinderSource<IL1Media>(r => Select<IL1Media>(Sources.L1Media, r)),
            new RecordFinderSource<IL2Media>(r => Select<IL2Media>(Sources.L2Media, r)),
            new RecordFinderSource<IL3Media>(r => Select<IL3Media>(Sources.L3Media, r)),
            new RecordFinderSource<IL4Media>(r => Select<IL4Media>(Sources.L4Media, r)));
    }

    /// <summary>
    /// Each lookup casts DataContext.RecordSources to IRecordSourceProvider and forwards to it.
    /// GetParentSource is the one call made on RecordSources without that cast.
    /// </summary>
    public IRecordSource<TRecord> GetSource<TRecord>() where TRecord : class, IRecord => ((IRecordSourceProvider)DataContext.RecordSources).GetSource<TRecord>();
    public IRecordSource? GetSource(Type type) => ((IRecordSourceProvider)DataContext.RecordSources).GetSource(type);
    public IRecordSource? GetSource(MediaType mediaType) => ((IRecordSourceProvider)DataContext.RecordSources).GetSource(mediaType);
    public IRecordSource? GetSource(RecordSourceLocation location) => ((IRecordSourceProvider)DataContext.RecordSources).GetSource(location);
    public IRecordSource? GetSource(IRecord record) => ((IRecordSourceProvider)DataContext.RecordSources).GetSource(record);
    public IChildSource? GetChildSource(IRecordSource source) => ((IRecordSourceProvider)DataContext.RecordSources).GetChildSource(source);
    public IChildSource? GetChildSource(IParentRecord parent) => ((IRecordSourceProvider)DataContext.RecordSources).GetChildSource(parent);
    public IChildSource? GetChildSource(IParentRecord parent, out IRecordFilter? childFilter) => ((IRecordSourceProvider)DataContext.RecordSources).GetChildSource(parent, out childFilter);
    public IRecordSource? GetParentSource(IChildRecord child) => DataContext.RecordSources.GetParentSource(child);
    /// <summary>
    /// Record creation is forwarded to DataContext; these methods run no query.
    /// </summary>
    public TRecord? CreateRecord<TRecord>() where TRecord : class, IRecord => DataContext.CreateRecord<TRecord>();
    public IMediaRecord CreateRecord(MediaType mediaType) => DataContext.CreateRecord(mediaType);

    /// <summary>
    /// All finder calls pass straight to Finder, whose sources feed back into Select, as wired in
    /// the constructor.
    /// </summary>
    public Task<IReadOnlyArray<IMediaRecord>> Find(string searchTerm, IFindMediaOptions options, CancellationToken token) => Finder.Find(searchTerm, options, token);
    public Task<IReadOnlyArray<IMediaRecord>> FindByMediaId(string mediaId, IFindMediaOptions options, CancellationToken token = default) => Finder.FindByMediaId(mediaId, options, token);
    public Task<IReadOnlyArray<IMediaRecord>> FindByMediaId(IReadOnlyArray<MediaId> mediaIds, IFindMediaOptions options, CancellationToken token = default) => Finder.FindByMediaId(mediaIds, options, token);
    public Task<IReadOnlyArray<IMediaRecord>> FindByBatesNumber(string batesNumber, IFindMediaOptions? options = null, CancellationToken token = default) => Finder.FindByBatesNumber(batesNumber, options, token);
    public Task<IReadOnlyArray<IMediaRecord>> FindByBatesNumber(IReadOnlyArray<string> batesNumbers, IFindMediaOptions? options = null, CancellationToken token = default) => Finder.FindByBatesNumber(batesNumbers, options, token);
    public Task<IReadOnlyArray<IMediaRecord>> FindByName(string name, IFindMediaOptions? options = null, CancellationToken token = default) => Finder.FindByName(name, options, token);

    /// <summary>
    /// For each id row it picks the most specific id: the link id when present, else the scene id,
    /// else the media id. A row with no link id but a scene id gives the scene id; a row with
    /// neither gives the media id. Those ids are then loaded as records in the same Run.
    /// </summary>
    public async Task<IReadOnlyArray<IRecord>> FindRecords(IRecordSearchOptions options, CancellationToken token = default)
    {
        var sortedRecords = await Run(t =>
        {
            var ids = Database.SelectIds(Transaction, options, token)
                .Select(i => i.LinkDatabaseId ?? (i.SceneDatabaseId ?? i.MediaDatabaseId))
                .ToReadOnly();
            var records = Database.Select(Transaction, ids, token);
            return ToDictionaryBySource(records);
        }, token);
        // The callback runs once per source group after Run has returned, so records are grouped
        // by source before their dirty flags are cleared and they are registered.
        foreach (var (source, records) in sortedRecords)
        {
            await OnRecordsSelected(source, records.AsReadOnlyArray());
        }
        // The result joins the per-source lists, so records come back grouped by source rather
        // than in the order the database returned them.
        return new CompositeReadOnlyArray<IRecord>(sortedRecords.Values.Select(v => v.AsReadOnlyArray()).ToArray(), true);
    }

    public async Task<IReadOnlyArray<IRecord>> FindRecords(IReadOnlyArray<DatabaseId> databaseIds, CancellationToken token = default)
    {
        // An empty id list returns at once, without Run or a callback.
        if (databaseIds.Count == 0)
            return ReadOnlyArray<IRecord>.Empty;

        var sortedRecords = await Run(t =>
        {
            var records = Database.Select(Transaction, databaseIds, token);
            return ToDictionaryBySource(records);
        }, token);

        foreach (var (source, records) in sortedRecords)
        {
            await OnRecordsSelected(source, records.AsReadOnlyArray());
        }

        return new CompositeReadOnlyArray<IRecord>(sortedRecords.Values.Select(v => v.AsReadOnlyArray()).ToArray(), true);
    }

    /// <summary>
    /// Phantom records and records with no source give false without a query. The check reads one
    /// record by primary key through the full Select path. That path removes records whose required
    /// attachment or parent could not be loaded, so such a record also gives false. When a row
    /// comes back, the guards require exactly one row with the same key.
    /// </summary>
    public async Task<bool> Exists(IRecord? record)
    {
        if (record is null || record.IsPhantom)
            return false;
        var source = ((IRecordSourceProvider)Sources).GetSource(record);
        if (source is null)
            return false;
        var selectRange = new RecordRange(new PrimaryKeyFilter(record.PrimaryKey), 1);
        var result = await Select(source, selectRange);
        if (result.Count == 0)
            return false;

        Guard.IsCountBetween(1, 1, result);
        Guard.AreEqual(result[0].PrimaryKey, record.PrimaryKey, "key");
        return true;
    }

    /// <summary>
    /// A null filter becomes the source's default filter inside CountInternal.
    /// </summary>
    public Task<int> Count(IRecordSource source, IRecordFilter? filter = null) => CountInternal(source, filter);

    /// <summary>
    /// Reads the stored Children value for this one parent key, which the guard requires to be
    /// positive. When the database returns no entry for that key, or returns other keys as well,
    /// the in-memory ChildCount is returned instead.
    /// </summary>
    public async Task<int> GetChildCount(IParentRecord parent)
    {
        ArgumentNullException.ThrowIfNull(parent);

        var key = parent.PrimaryKey;
        Guard.IsBetween(1, int.MaxValue, key);

        var source = GetSource(parent);
        Guard.IsNotNull(source);
        // GetChildCounts guards that the source has a Children field, so a parent whose source
        // lacks it throws here.
        var actualCounts = await GetChildCounts(source, [key], CancellationToken.None);
        var hasChildCount = actualCounts.Keys.Count == 1 && actualCounts.ContainsKey(key);
        if (!hasChildCount)
            return parent.ChildCount;

        Guard.IsTrue(hasChildCount);
        return actualCounts[key];
    }

    /// <summary>
    /// Counts media by type over the given records, their descendants and, for any notebooks among
    /// them, the attached ids and the attachments' descendants. Keys are not de-duplicated, so a
    /// media key reached both directly and through a notebook attachment is counted twice. Example:
    /// one media root with four media descendants of a second type gives two entries, with counts 1
    /// and 4.
    /// </summary>
    public async Task<IDictionary<MediaType, int>> CountDescendants(IReadOnlyArray<IRecord> records, IExecutionStatus status)
    {
        // Returns an empty map before checking cancellation, so an empty input never throws for a
        // cancelled status.
        if (records.Count == 0)
            return new Dictionary<MediaType, int>();

        status.ThrowIfCancellationRequested();

        var token = status.CancellationToken;
        var keys = records.ToDatabaseIds();
        var descendants = await FindDescendantDatabaseIds(keys, token);
        var mediaKeys = keys
            .Concat(descendants)
            .Where(k => k.IsMedia())
            .ToReadOnly();
        var notebookKeys = keys
            .Concat(descendants)
            .Where(k => k.IsNotebook())
            .ToReadOnly();
        if (notebookKeys.Count > 0)
        {
            // Attachments are looked up only for notebook keys. Their ids and any media
            // descendants are added to the media keys that get counted.
            var attachments = await FindAttachmentDatabaseIds(notebookKeys, token);
            var attachmentIds = attachments.SelectToReadOnly(k => k.DatabaseId);
            var attachmentDescendants = await FindDescendantDatabaseIds(attachmentIds, token);
            mediaKeys = mediaKeys.Concat(attachmentIds.Where(k => k.IsMedia()).Concat(attachmentDescendants.Where(k => k.IsMedia()))).ToReadOnly();
        }

        var counts = new Dictionary<MediaType, int>();
        // Keys are grouped by the media type derived from their record type, and each group's size
        // becomes that type's count.
        foreach (var kv in mediaKeys.GroupBy(k => MediaRecord.GetMediaType(k.RecordType)).ToReadOnlyDictionary())
        {
            counts.Add(kv.Key, kv.Value.Count);
        }

        return counts;
    }

    /// <summary>
    /// Builds a summary for a set of ids. When every id is a Document, only Counts is filled, by
    /// one descendant-count query, and the other summary parts stay at their MediaSummary defaults.
    /// Otherwise the summary gets counts, linked media, designations, segments and a total
    /// duration.
    /// </summary>
    public async Task<IMediaSummary> FindMediaSummary(IReadOnlyArray<DatabaseId> ids, CancellationToken token = default)
    {
        var summary = new MediaSummary();

        if (ids.Count == 0)
            return summary;

        token.ThrowIfCancellationRequested();

        var docType = typeof(Document);
        if (ids.All(i => i.RecordType == docType))
        {
            var docKeys = ids.SelectToReadOnly(k => k.PrimaryKey);
            summary.Counts = await Run(t => Database.SelectDescendantCounts(Transaction, MediaType.Document, docKeys, token), token);
            return summary;
        }

        // rootKeys grows to take in notebook attachments, with duplicates removed, so segments are
        // read for attached media too. mediaKeysForDuration holds the original roots plus media
        // attachments, but no descendants.
        var rootKeys = ids;
        var descendants = await FindDescendantDatabaseIds(rootKeys, token);
        var mediaKeys = rootKeys.Concat(descendants).Where(k => k.IsMedia()).ToReadOnly();
        var mediaKeysForDuration = rootKeys;
        var notebookKeys = rootKeys.Concat(descendants).Where(k => k.IsNotebook()).ToReadOnly();
        if (notebookKeys.Count > 0)
        {
            var attachments = await FindAttachmentDatabaseIds(notebookKeys, token);
            var attachmentIds = attachments.SelectToReadOnly(k => k.DatabaseId);
            rootKeys = rootKeys.Concat(attachmentIds).Distinct().ToReadOnly();
            var attachmentDescendants = await FindDescendantDatabaseIds(attachmentIds, token);
            mediaKeys = mediaKeys.Concat(attachmentIds.Where(k => k.IsMedia()).Concat(attachmentDescendants.Where(k => k.IsMedia()))).ToReadOnly();
            mediaKeysForDuration = mediaKeysForDuration.Concat(attachmentIds.Where(k => k.IsMedia())).ToReadOnly();
        }

        // Scene and script keys are taken after attachments are merged, so a scene reached through
        // a notebook attachment also gets linked media and designations.
        var sceneOrScriptKeys = rootKeys.Where(k => k.IsScript() || k.IsScene()).ToReadOnly();

        var counts = new Dictionary<MediaType, int>();
        foreach (var kv in mediaKeys.GroupBy(k => MediaRecord.GetMediaType(k.RecordType)).ToReadOnlyDictionary())
        {
            counts.Add(kv.Key, kv.Value.Count);
        }
        summary.Counts = counts;

        if (sceneOrScriptKeys.Count > 0)
        {
            // Owned descendants of the scenes or scripts are narrowed to Link ids. Their
            // attachments are kept only when the attachment's root is a Document, and each one is
            // reduced to that root document id paired with the attachment's media id.
            var sceneOrScriptLinkedKeys = (await FindOwnedAttachmentDatabaseIdsByScene(sceneOrScriptKeys, token))
                .Where(k => k.Is<Link>())
                .ToReadOnly();
            var linkParentKeys = (await FindAttachmentDatabaseIds(sceneOrScriptLinkedKeys, token))
                .ToReadOnly()
                .Where(k => k.DatabaseId.FindRoot().Is<Document>())
                .Select(k => new MediaDatabaseKey(k.DatabaseId.FindRoot(), new(k.MediaId.Id)))
                .ToReadOnly();
            summary.LinkedMedia = linkParentKeys;
            var designations = await FindDesignationSummaries(sceneOrScriptKeys, token);
            summary.Designations = designations;
        }

        var segments = await FindSegmentSummaries(rootKeys, token);
        summary.Segments = segments;

        // When the stored duration is zero, the sum of segment durations is used. DefaultIfEmpty
        // makes that sum zero when there are no segments.
        var duration = await FindDuration(mediaKeysForDuration, token);
        if (duration == TimeSpan.Zero)
        {
            duration = summary.Segments.Select(s => s.Duration).DefaultIfEmpty().Sum();
        }
        summary.TotalDuration = duration;
        return summary;
    }

    /// <summary>
    /// The status is optional. Without one, the query cannot be cancelled. Selected notebooks are
    /// reported on the Notebooks source.
    /// </summary>
    public async Task<IReadOnlyArray<Notebook>> FindNotebooks(Notebook parent, IExecutionStatus? status = null)
    {
        var ct = status?.CancellationToken ?? CancellationToken.None;
        var notebooks = await Run(t => Database.SelectNotebooksWithAttachments(Transaction, parent, ct), ct);
        await OnRecordsSelected(DataContext.RecordSources.Notebooks, notebooks);
        return notebooks;
    }

    /// <summary>
    /// Scripts are reported on the L1Media source whatever scriptMediaType is given.
    /// </summary>
    public async Task<IReadOnlyArray<IScriptRecord>> FindScripts(MediaType scriptMediaType, IExecutionStatus? status = null)
    {
        var ct = status?.CancellationToken ?? CancellationToken.None;
        var scripts = await Run(t => Database.SelectScripts(Transaction, scriptMediaType, ct), ct);
        await OnRecordsSelected(DataContext.RecordSources.L1Media, scripts);
        return scripts;
    }

    /// <summary>
    /// The status token reaches only the database call, and the result skips OnRecordsSelected, so
    /// dirty flags are not cleared and no change notifications are registered.
    /// </summary>
    public Task<IReadOnlyArray<ISceneRecord>> FindScenes(IScriptRecord parent, IExecutionStatus? status = null) =>
        Run(t => Database.SelectScenesWithAttachments(Transaction, parent, status?.CancellationToken ?? CancellationToken.None), CancellationToken.None);

    /// <summary>
    /// Paths need the held case context for its CasePaths. When ids is empty or the context cannot
    /// be held, an empty list comes back and no query runs.
    /// </summary>
    public async Task<IReadOnlyArray<string>> FindPaths(IReadOnlyArray<DatabaseId> ids, CancellationToken token = default)
    {
        if (ids.Count == 0 || !CaseContext.TryHold(out var context))
            return ReadOnlyArray<string>.Empty;

        // The using block holds the context until the awaited query finishes, so CasePaths stays
        // valid for the whole read.
        using (context)
        {
            return await Run(t => Database.SelectPaths(Transaction, ids, context.CasePaths, token), token);
        }
    }

    /// <summary>
    /// An empty highlighter list returns an empty dictionary without a query.
    /// </summary>
    public async Task<Dictionary<DatabaseId, int>> FindSceneIdsByHighlighter(IReadOnlyArray<int> highlighterIds, CancellationToken token = default)
    {
        if (highlighterIds.Count == 0)
            return [];

        return await Run(t => Database.SelectSceneIdsByHighlighterId(Transaction, highlighterIds, token), token);
    }

    /// <summary>
    /// Finds scenes, links and notebooks whose attachment is one of the given media ids. With
    /// includeDescendants it also finds those attached to anything nested below them. The case
    /// context must be held for the whole read, or the result is empty.
    /// </summary>
    public async Task<IReadOnlyArray<IRecordWithAttachment>> FindRecordsHavingAttachment(IReadOnlyList<DatabaseId> attachmentIds, bool includeDescendants = false)
    {
        if (!attachmentIds.Any())
            return ReadOnlyArray<IRecordWithAttachment>.Empty;

        if (!CaseContext.TryHold(out var context))
            return ReadOnlyArray<IRecordWithAttachment>.Empty;

        using (context)
        {
            var hasAttachment = new RecordList<IRecordWithAttachment>();

            // Only media ids are kept, with duplicates removed, so non-media ids in the input
            // never take part in matching.
            var ids = attachmentIds.Where(i => i.IsMedia()).Distinct().ToArray();

            var mediaFilter = new RecordFilterList(RecordFilterCombineMethod.Or);
            var linkFilter = new RecordFilterList(RecordFilterCombineMethod.Or);
            var notebookFilter = new RecordFilterList(RecordFilterCombineMethod.Or);
            // Each id adds a prefix filter ending in a dot, so an id written "5" matches "5.2" but
            // not "52". Each prefix is ORed with the exact-match filter that follows.
            if (includeDescendants)
            {
                foreach (var id in ids.Distinct())
                {
                    mediaFilter.Add(new MediaAttachmentDatabaseIdBeginsWithFilter($"{id}."));
                    linkFilter.Add(new MediaAttachmentDatabaseIdBeginsWithFilter($"{id}."));
                    notebookFilter.Add(new NotebookAttachmentDatabaseIdBeginsWithFilter($"{id}."));
                }
            }
            mediaFilter.Add(new MediaAttachmentDatabaseIdInFilter(ids));
            linkFilter.Add(new MediaAttachmentDatabaseIdInFilter(ids));
            notebookFilter.Add(new NotebookAttachmentDatabaseIdInFilter(ids));
            // Scene matches are limited to the three scene media types and link matches to Link,
            // by ANDing a type filter with the ORed id filters. Notebooks get no type restriction.
            mediaFilter = new RecordFilterList(RecordFilterCombineMethod.And, new MediaTypeInFilter(new[] { MediaType.DesignationScene, MediaType.MediaScene, MediaType.TimelineScene }), mediaFilter);
            linkFilter = new RecordFilterList(RecordFilterCombineMethod.And, new MediaTypeInFilter(new[] { MediaType.Link }), linkFilter);

            // The three reads use the full select path, so results have parents and associated
            // records loaded. Any result whose required attachment cannot be loaded is removed.
            var associatedScenes = await SelectInternal<IL2Media>(Sources.L2Media, new RecordRange(mediaFilter), doNotLoadAssociated: false, doNotSetParents: false, doNotInvokeCallback: false);
            var associatedLinks = await SelectInternal<Link>(Sources.Links, new RecordRange(linkFilter), doNotLoadAssociated: false, doNotSetParents: false, doNotInvokeCallback: false);
            var associatedNotebooks = await SelectInternal<Notebook>(Sources.Notebooks, new RecordRange(notebookFilter), doNotLoadAssociated: false, doNotSetParents: false, doNotInvokeCallback: false);
            hasAttachment.AddRange(associatedScenes.ToReadOnly<ISceneRecord>());
            hasAttachment.AddRange(associatedLinks);
            hasAttachment.AddRange(associatedNotebooks);
            return hasAttachment.ReadOnly;
        }
    }

    /// <summary>
    /// Lookups from here down are single database calls inside Run with no record callback.
    /// </summary>
    public Task<IReadOnlyArray<DatabaseId>> FindDatabaseIdsHavingAttachments(IReadOnlyArray<DatabaseId> attachmentIds, bool includeAttachmentDescendants = false, CancellationToken token = default) =>
        Run(t => Database.SelectIdsHavingAttachment(Transaction, attachmentIds, includeAttachmentDescendants, token), token);

    public Task<IReadOnlyArray<DatabaseId>> FindDatabaseIds(IRecordSource source, IReadOnlyArray<int> primaryKeys, CancellationToken token = default) =>
        Run(t => Database.SelectIds(Transaction, source, primaryKeys, token), token);

    public Task<IReadOnlyArray<IDesignationSummary>> FindDesignationSummaries(IReadOnlyArray<DatabaseId> scriptOrSceneIds, CancellationToken token = default) =>
        Run(t => Database.SelectDesignationSummaries(Transaction, scriptOrSceneIds, token), token);

    public Task<IReadOnlyArray<ISegmentSummary>> FindSegmentSummaries(IReadOnlyArray<DatabaseId> keys, CancellationToken token = default) =>
        Run(t => Database.SelectSegmentSummaries(Transaction, keys, token), token);

    public Task<TimeSpan> FindDuration(IReadOnlyArray<DatabaseId> keys, CancellationToken token = default) =>
        Run(t => Database.SelectDuration(Transaction, keys, token), token);

    public Task<IReadOnlyArray<DatabaseId>> FindOwnedAttachmentDatabaseIdsByScene(IReadOnlyArray<DatabaseId> scriptOrSceneIds, CancellationToken token = default) =>
        Run(t => Database.SelectDepoDescendantIdsByScene(Transaction, scriptOrSceneIds, token), token);

    /// <summary>
    /// Collects annotation ids that share an L1 ancestor with the given documents or pages. Pages
    /// whose parent document is also in the input are skipped, because the document query already
    /// covers them. Example: input document 7, page 20 of document 7 and page 31 of document 9.
    /// Page 20 is skipped. Document 7 is queried directly. Document 9 is queried, and only results
    /// whose parent key is 31 are kept.
    /// </summary>
    public async Task<IReadOnlyArray<DatabaseId>> FindTreatmentPrimaryKeysBySharedTreatmentAncestor(IReadOnlyArray<DatabaseId> ancestorIds, CancellationToken token = default)
    {
        var results = new List<DatabaseId>();

        var docKeys = ancestorIds
            .Where(k => k.IsMedia(MediaType.Document))
            .ToReadOnly();
        var docPrimaryKeys = docKeys.Select(p => p.PrimaryKey).ToList();
        // The sort must come before the page filter, because that filter uses BinarySearch on this
        // list and is evaluated by ToReadOnly.
        docPrimaryKeys.Sort();
        if (docKeys.Count > 0)
        {
            var treatmentDocIds = await Run(t => Database.SelectAnnotationRecordIdsBySharedL1Id(Transaction, docKeys, token), token);
            results.AddRange(treatmentDocIds);
        }

        var pageKeys = ancestorIds
            .Where(k => k.IsMedia(MediaType.Page) && docPrimaryKeys.BinarySearch(k.Parent.PrimaryKey) < 0)
            .ToReadOnly();
        if (pageKeys.Count > 0)
        {
            var pagePrimaryKeys = pageKeys.Select(k => k.PrimaryKey).ToList();
            // Pages are queried through their distinct parent documents. Results are then narrowed
            // to annotations whose parent is one of the input pages, using a binary search on the
            // page keys, which are sorted first.
            var parentKeys = pageKeys.Select(k => k.Parent).Distinct().ToReadOnly();
            var treatmentPageIds = await Run(t => Database.SelectAnnotationRecordIdsBySharedL1Id(Transaction, parentKeys, token), token);
            pagePrimaryKeys.Sort();
            var childTreatmentIds = treatmentPageIds
                .Where(t => pagePrimaryKeys.BinarySearch(t.Parent.PrimaryKey) >= 0)
                .ToReadOnly();
            results.AddRange(childTreatmentIds);
        }

        return results.AsReadOnlyArray();
    }

    public Task<IReadOnlyArray<MediaDatabaseKey>> FindAttachmentDatabaseIds(IReadOnlyArray<DatabaseId> ids, CancellationToken token = default) =>
        Run(t => Database.SelectAttachmentIds(Transaction, ids, token), token);

    /// <summary>
    /// Empty ids are dropped and the rest are grouped by the source of their record type. Each
    /// group needs one descendant query, and all of them run inside one Run on the same
    /// transaction.
    /// </summary>
    public Task<IReadOnlyArray<DatabaseId>> FindDescendantDatabaseIds(IReadOnlyArray<DatabaseId> ancestorIds, CancellationToken token = default) =>
        Run(t =>
        {
            var groups = ancestorIds.Where(i => !i.IsEmpty).GroupBy(i => GetSource(i.RecordType)!);
            var results = new List<DatabaseId>();
            foreach (var group in groups)
            {
                var primaryKeys = group.Select(i => i.PrimaryKey).ToReadOnly();
                var source = group.Key;

                var descendants = Database.SelectDescendantIds(Transaction, source, primaryKeys, token);

                results.AddRange(descendants);
            }
            return results.AsReadOnlyArray();
        }, token);

    /// <summary>
    /// Loads children of all given records in one batch, then recurses into each record's children
    /// that can themselves be parents, down to the leaves. With includeAttachmentDescendants, an
    /// attachment that is itself a parent is walked too, always including its attachment
    /// descendants.
    /// </summary>
    public async Task LoadDescendants(IReadOnlyList<IParentRecord> records, bool includeAttachmentDescendants, CancellationToken token = default)
    {
        if (records.Count == 0)
            return;

        // Cancellation is checked before the batch load and again before each record's subtree.
        token.ThrowIfCancellationRequested();

        await LoadChildren(records, token);

        foreach (var r in records)
        {
            token.ThrowIfCancellationRequested();

            var children = r.Children.ReadOnly.ToReadOnlyWhereOfType<IParentRecord>();
            await LoadDescendants(children, includeAttachmentDescendants, token);

            if (includeAttachmentDescendants && r is IRecordWithAttachment parentWithAttachment)
            {
                if (parentWithAttachment.Attachment is IParentRecord attachmentParent)
                {
                    // Prevent infinite loop due to:
                    //  clips that are related to themselves, or 
                    //  pages that have an attachment (like a link) whose notebook is referencing that page
                    if (!ReferenceEquals(attachmentParent, r))
                    {
                        await LoadDescendants(ReadOnlyArray.AsReadOnlyArrayOf(attachmentParent), true, token);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Fills missing attachments, limits, shared annotations and transcripts for the non-phantom
    /// records, then calls itself on everything newly fetched. It stops once a pass fetches nothing
    /// new. One record can land in several buckets, because the interface checks are independent.
    /// </summary>
    public async Task LoadAssociatedRecords(IReadOnlyList<IRecord> records)
    {
        records = records.Where(r => !r.IsPhantom).ToReadOnly();
        if (records.Count == 0)
            return;

        var additionalRecords = new List<IRecord>();

        List<IRecordWithAttachment>? hasAttachmentRecords = null;
        List<IHasTranscript>? hasTranscripts = null;
        List<IHasLimit>? hasLimits = null;
        List<IAnnotationRecord>? treatments = null;
        foreach (var record in records)
        {
            if (record is IRecordWithAttachment recordWithAttachment)
            {
                hasAttachmentRecords ??= [];
                hasAttachmentRecords.Add(recordWithAttachment);
            }

            if (record is IHasTranscript hasTranscript)
            {
                hasTranscripts ??= [];
                hasTranscripts.Add(hasTranscript);
            }

            if (record is IHasLimit limit)
            {
                hasLimits ??= [];
                hasLimits.Add(limit);
            }

            if (record is IAnnotationRecord treatment)
            {
                treatments ??= [];
                treatments.Add(treatment);
            }
        }

        if (hasAttachmentRecords is not null && hasAttachmentRecords.Count > 0)
        {
            // Only required attachments that are still null are fetched. Records that already hold
            // an attachment, and those whose attachment is optional, are left as they are.
            var notFilled = hasAttachmentRecords.Where(a => a.IsAttachmentRequired && a.Attachment is null).ToReadOnly();
            await FillAttachments(notFilled);
            var attachments = notFilled.Select(a => a.Attachment).WhereNotNull().ToReadOnly();

            additionalRecords.AddRange(attachments);

            // Attachments are filled before limits so that fetched attachments carrying a limit
            // join the limit pass in this same call.
            var nested = attachments.OfType<IHasLimit>();
            if (nested.Any())
            {
                hasLimits ??= [];
                hasLimits.AddRange(nested);
            }
        }

        if (hasLimits is not null && hasLimits.Count > 0)
        {
            // Distinct keeps a holder that arrived both directly and as an attachment from being
            // filled twice.
            var notFilled = hasLimits.Where(a => a.Limit is null).Distinct().ToReadOnly();
            await FillLimits(notFilled);
            additionalRecords.AddRange(notFilled.Select(a => a.Limit).WhereNotNull());
        }

        if (treatments is not null && treatments.Count > 0)
        {
            // SharedAnnotations holds the annotation itself plus its partners, so it is complete
            // when its count minus one reaches the number of shared ids. Example: two shared ids
            // and only itself loaded gives 2 > 0, so it is filled. After filling it holds three,
            // and 2 > 2 is false.
            var notFilled = treatments.Where(a => a.GetSharedL3Ids().Length > a.SharedAnnotations.Count - 1).ToReadOnly();
            await FillAnnotations(notFilled);
            // The partners of the filled annotations are added for recursion, except those
            // equivalent to an input record, which includes each annotation itself.
            var associated = notFilled
                .SelectMany(a => a.SharedAnnotations)
                .Where(a => !records.ContainsEquivalent(a))
                .WhereNotNull()
                .ToReadOnly();
            additionalRecords.AddRange(associated);
        }

        if (hasTranscripts is not null && hasTranscripts.Count > 0)
        {
            var notFilled = hasTranscripts.Where(a => a.Transcript is null).ToReadOnly();
            await FillTranscripts(notFilled);
            additionalRecords.AddRange(notFilled.Select(a => a.Transcript).WhereNotNull());
        }

        // Recursion runs only on records fetched in this pass, and it repeats until a pass adds
        // none.
        if (additionalRecords is not null && additionalRecords.Count > 0)
        {
            await LoadAssociatedRecords(additionalRecords.AsReadOnlyArray());
        }
    }

    /// <summary>
    /// Batch-loads children for the distinct, non-phantom parents that report children. There is
    /// one query per child source, ordered by parent key, and the rows are split among the parents
    /// by a merge walk. Associated records are loaded for all children at once. Children whose
    /// required attachment cannot be loaded are dropped, and parents whose list changed get their
    /// new children.
    /// </summary>
    public async Task LoadChildren(IReadOnlyList<IParentRecord> records, CancellationToken token = default)
    {
        if (records.Count == 0)
            return;

        records = records.Where(r => !r.IsPhantom).Distinct().ToReadOnly();
        if (records.Count == 0)
            return;

        token.ThrowIfCancellationRequested();

        var childrenByParent = new Dictionary<IParentRecord, List<IChildRecord>>();

        // A parent for which GetChildSource gives no source is grouped under a null key.
        var parentGroups = records
            .Where(r => r.HasChildren && !r.IsPhantom)
            .GroupBy(r => GetChildSource(r)!);

        foreach (var group in parentGroups)
        {
            var childSource = group.Key;

            // Parents are ordered by primary key to match the query order of children by parent
            // key. The merge walk below depends on both being ascending.
            var parents = group.OrderBy(r => r.PrimaryKey).ToReadOnly();
            var parentKeys = parents.SelectDistinctToArray(r => r.PrimaryKey);
            // The Notebooks child source is queried without its default filter, so only the parent
            // keys restrict it.
            var parentFilter = childSource == Sources.Notebooks ? null : childSource.GetDefaultFilter();
            var parentKeyFilter = new ParentKeyInFilter(childSource, parentKeys);
            var range = new RecordRange()
            {
                Filter = parentFilter is not null ? new RecordFilterList(parentKeyFilter, parentFilter) : parentKeyFilter,
                Order = RecordOrder.ByParentKey(childSource),
            };
            // No associated records, parents or callback here. Those steps are done once, in
            // batch, after all groups are read.
            var allChildren = await SelectInternal<IChildRecord>(childSource, range, doNotLoadAssociated: true, doNotSetParents: true, doNotInvokeCallback: true);

            // Populate all of the parent's children as our local cache(s)
            // Remember, there may be more than 1 kind of child...
            if (allChildren.Count > 0)
            {
                var parentIndex = 0;
                for (var index = 0; index < allChildren.Count; index++)
                {
                    // Moves to the parent that owns the current child. When no later parent
                    // matches, the index runs off the end, and the remaining children are skipped
                    // by the continue below.
                    while (parentIndex < parents.Count && allChildren[index].ParentPrimaryKey != parents[parentIndex].PrimaryKey)
                    {
                        parentIndex++;
                    }

                    if (parentIndex >= parents.Count)
                        continue;

                    var parent = parents[parentIndex];
                    var childrenOfParent = new List<IChildRecord>(parent.ChildCount);

                    for (; index < allChildren.Count; index++)
                    {
                        if (allChildren[index].ParentPrimaryKey != parent.PrimaryKey)
                            break;

                        childrenOfParent.Add(allChildren[index]);
                    }

                    // The inner loop stops on the first child of the next parent. Stepping back
                    // one keeps the outer loop's increment from skipping that child. Example:
                    // parents [3, 8] and children's parent keys [3, 3, 8]: parent 3 takes two
                    // children, then the walk goes on to 8.
                    index--;

                    // Children are ordered by display order, not by the key order of the query,
                    // before being attached.
                    childrenOfParent.Sort(RecordComparison.CompareDisplayOrderAscending);
                    childrenByParent.Add(parent, childrenOfParent);
                    foreach (var kv in childrenOfParent)
                    {
                        kv.Parent = parent;
                    }
                }
            }
        }

        token.ThrowIfCancellationRequested();

        var allChildrenOfChildren = childrenByParent.SelectMany(i => i.Value).ToReadOnly();
        // After associated loading, any child whose required attachment is still missing is taken
        // out of its parent's list and its Parent is cleared.
        await LoadAssociatedRecords(allChildrenOfChildren);

        foreach (var childWithAttachment in allChildrenOfChildren.OfType<IRecordWithAttachment>().Where(r => r.IsAttachmentRequired && r.Attachment is null).ToReadOnly<IChildRecord>())
        {
            if (childWithAttachment.Parent is { } parent && childrenByParent.TryGetValue(parent, out var children))
            {
                children.Remove(childWithAttachment);
                childWithAttachment.Parent = null!;
            }
        }

        // Only parents whose loaded child list differs from their current one are updated. The
        // callback gets only children not already present, compared by RecordEqualityComparer.
        foreach (var kv in childrenByParent)
        {
            var parent = kv.Key;
            var foundChildren = kv.Value.AsReadOnlyArray();
            var currentChildren = parent.Children.OfType<IChildRecord>().ToReadOnly();
            if (!foundChildren.IsSequenceEquivalent(currentChildren))
            {
                var difference = foundChildren.Except(currentChildren, RecordEqualityComparer.Default).ToReadOnly();
                parent.Children.SetItems(foundChildren, token);
                foreach (var child in currentChildren)
                {
                    child.Parent = parent;
                }

                await OnRecordsSelected(GetChildSource(parent, out _)!, difference);
            }
        }
    }

    /// <summary>
    /// The range argument is forwarded to the overload.
    /// </summary>
    public Task<IReadOnlyArray<IChildRecord>> SelectChildren(IParentRecord parent, IRecordRange? range = null) => SelectChildren(parent, range, ExecutionStatus.None);
    /// <summary>
    /// Returns an empty list for a null or phantom parent, or one without children. The parent's
    /// child filter is ANDed with any filter in the range. The range is cloned, so the caller's
    /// range is not changed.
    /// </summary>
    public async Task<IReadOnlyArray<IChildRecord>> SelectChildren(IParentRecord? parent, IRecordRange? range, IExecutionStatus status)
    {
        if ((parent?.IsPhantom ?? true) || !parent.HasChildren)
            return ReadOnlyArray<IChildRecord>.Empty;

        var source = GetChildSource(parent, out var childFilter)!;

        var filter = new RecordFilterList(RecordFilterCombineMethod.And) { childFilter };
        if (range?.Filter is not null)
        {
            filter.Add(range.Filter);
        }

        var range2 = range?.Clone(true) ?? new RecordRange();
        range2.Filter = filter;

        // The callback is held back until every child's Parent points at this parent, and then it
        // is invoked once for the whole list.
        var children = await SelectInternal<IChildRecord>(source, range2, doNotLoadAssociated: false, doNotSetParents: false, doNotInvokeCallback: true, status);
        foreach (var child in children)
        {
            child.Parent = parent;
        }

        await OnRecordsSelected(source, children);

        return children;
    }

    /// <summary>
    /// Maps each L1Media primary key to its stored "Id" field across the whole source, because the
    /// range is null.
    /// </summary>
    public Task<Dictionary<int, string>> SelectRootMediaIdsByPrimaryKey(CancellationToken token = default) =>
        SelectFieldByPrimaryKeyInternal<string>(Sources.L1Media, "Id", range: null);

    /// <summary>
    /// Queries in batches of 1000, reusing one filter and clearing its values for each batch.
    /// Example: 2500 numbers give three queries of 1000, 1000 and 500. Add throws if a primary key
    /// appears in two batches.
    /// </summary>
    public async Task<Dictionary<int, string>> SelectBatesNumbersByPrimaryKey(IReadOnlyArray<string> batesNumbers, CancellationToken token = default)
    {
        var results = new Dictionary<int, string>();

        var filter = new BatesNumberInFilter();
        var range = new RecordRange(filter);
        var field = nameof(Document.BatesNumber);
        foreach (var batch in batesNumbers.Batch(1000))
        {
            filter.Values.Clear();
            filter.Values.AddRange(batch);
            var batchResults = await SelectFieldByPrimaryKeyInternal<string>(Sources.L2Media, field, range);
            foreach (var kv in batchResults)
            {
                results.Add(kv.Key, kv.Value);
            }
        }

        return results;
    }

    /// <summary>
    /// Reads only the AutoId field and returns the keys of the resulting map, so no records are
    /// built.
    /// </summary>
    public async Task<IReadOnlyArray<int>> SelectPrimaryKeys<TRecord>(IRecordRange? range = null) where TRecord : class, IRecord
    {
        var source = GetSource<TRecord>()!;
        var results = await SelectFieldByPrimaryKeyInternal<int>(source, "AutoId", range);
        return results.Keys.ToReadOnly();
    }

    /// <summary>
    /// These Select overloads resolve the source from TRecord where needed and run the full
    /// pipeline, with associated loading, parents and the callback.
    /// </summary>
    public Task<IReadOnlyArray<TRecord>> Select<TRecord>(IRecordRange? range = null) where TRecord : class, IRecord
    {
        var source = GetSource<TRecord>()!;
        Guard.IsNotNull(source);
        return Select(source, range);
    }
    public async Task<IReadOnlyArray<TRecord>> Select<TRecord>(IRecordRange range, IExecutionStatus status) where TRecord : class, IRecord
    {
        var source = GetSource<TRecord>()!;
        Guard.IsNotNull(source);
        return (await Select((IRecordSource)source, range, status)).ToReadOnly<TRecord>();
    }
    /// <summary>
    /// Adds to the caller's list rather than returning a new one.
    /// </summary>
    public async Task Select<TRecord>(RecordList<TRecord> results, IRecordRange? range = null) where TRecord : class, IRecord =>
        results.AddRange(await Select<TRecord>(range));
    public Task<IReadOnlyArray<TRecord>> Select<TRecord>(IRecordSource<TRecord> source, IRecordRange? range = null) where TRecord : class, IRecord =>
        SelectInternal(source, range, doNotLoadAssociated: false, doNotSetParents: false, doNotInvokeCallback: false);

    public Task<IReadOnlyArray<IRecord>> Select(IRecordSource source, IRecordRange? range = null) =>
        SelectInternal<IRecord>(source, range, doNotLoadAssociated: false, doNotSetParents: false, doNotInvokeCallback: false);

    public Task<IReadOnlyArray<IRecord>> Select(IRecordSource source, IRecordRange? range, IExecutionStatus status) =>
        SelectInternal<IRecord>(source, range, doNotLoadAssociated: false, doNotSetParents: false, doNotInvokeCallback: false, status);

    /// <summary>
    /// Streams records one by one. The streaming path fills each record separately and does not
    /// sort, trim or drop records.
    /// </summary>
    public IAsyncEnumerable<IRecord> SelectAsync(IRecordSource source, IRecordRange range, IExecutionStatus status)
    {
        return SelectInternalAsync<IRecord>(source, range, doNotLoadAssociated: false, doNotSetParents: false, status);
    }

    /// <summary>
    /// Run gets CancellationToken.None, and cancellation reaches the database only through the Run
    /// status's token.
    /// </summary>
    protected Task<Dictionary<int, int>> CountInternal(IChildSource source, int[] parentKeys) =>
        Run(t => ((IDatabase)Database).SelectCountByParentKey(Transaction, source, parentKeys, t.CancellationToken), CancellationToken.None);

    protected Task<int> CountInternal(IRecordSource source, IRecordFilter? filter) =>
        Run(t => ((IDatabase)Database).Count(Transaction, source, filter ?? source.GetDefaultFilter(), t.CancellationToken), CancellationToken.None);

    protected Task<IReadOnlyArray<TRecord>> SelectInternal<TRecord>(IRecordSource<TRecord> source, IRecordRange? range, bool doNotLoadAssociated, bool doNotSetParents, bool doNotInvokeCallback) where TRecord : class, IRecord =>
        SelectInternal<TRecord>(source, range, doNotLoadAssociated, doNotSetParents, doNotInvokeCallback, ExecutionStatus.None);
    protected Task<IReadOnlyArray<TRecord>> SelectInternal<TRecord>(IRecordSource source, IRecordRange? range, bool doNotLoadAssociated, bool doNotSetParents, bool doNotInvokeCallback) where TRecord : class, IRecord =>
        SelectInternal<TRecord>(source, range, doNotLoadAssociated, doNotSetParents, doNotInvokeCallback, ExecutionStatus.None);
    /// <summary>
    /// Core select. MaxCount 0 returns empty without a query. The range is cloned and given the
    /// source's default filter and order. After the query, root notebooks needing an attachment,
    /// child media without a parent and records missing a required attachment are removed. The rest
    /// are sorted, trimmed to MaxCount and passed to the callback unless it is suppressed.
    /// </summary>
    protected async Task<IReadOnlyArray<TRecord>> SelectInternal<TRecord>(IRecordSource source, IRecordRange? range, bool doNotLoadAssociated, bool doNotSetParents, bool doNotInvokeCallback, IExecutionStatus status) where TRecord : class, IRecord
    {
        if (range?.MaxCount == 0)
            return ReadOnlyArray<TRecord>.Empty;

        var records = new List<TRecord>();
        var selectRange = range?.Clone() ?? new RecordRange();
        selectRange.Filter ??= source.GetDefaultFilter();
        selectRange.Order ??= source.GetDefaultOrder();
        // The caller's MaxCount is enforced after records are dropped only when the range reports
        // HasMaxCount.
        var maxCount = range?.MaxCount ?? int.MaxValue;
        var liveMaxCount = range?.HasMaxCount ?? false;

        // With no skip, a primary-key filter caps MaxCount at the number of positive keys.
        // Example: keys [4, 0, 9] with no MaxCount give MaxCount 2. An existing MaxCount of 1
        // stays, because 1 is not greater than 2. A MaxCount of 5 becomes 2.
        if (selectRange.Skip == 0)
        {
            var primaryKeys = ReadOnlyArray<int>.Empty;
            var selectFilter = selectRange.Filter;
            switch (selectFilter)
            {
                case PrimaryKeyInFilter pkInFilter:
                    primaryKeys = pkInFilter.Values.Where(v => v > 0).ToReadOnly();
                    break;
                case PrimaryKeyFilter pkFilter:
                    primaryKeys = pkFilter.Value.AsReadOnlyArrayOf();
                    break;
            }
            if (primaryKeys.Count > 0)
            {
                if (!liveMaxCount || selectRange.MaxCount > primaryKeys.Count)
                    selectRange.MaxCount = primaryKeys.Count;
            }
        }

        // When a caller status is given, it is combined with Run's token, so either one can cancel
        // the database select.
        IReadOnlyArray<IRecord> items = await Run(s =>
        {
            if (status != ExecutionStatus.None)
                s = new ExecutionStatus(status, s.CancellationToken);
            return ((IDatabase)Database).Select(Transaction, source, selectRange, s);
        }, status.CancellationToken);

        // Notebooks at the root (ParentId 0) that require an attachment are never returned from a
        // select.
        var rootNotebooks = items.OfType<Notebook>().Where(r => r.IsAttachmentRequired && r.ParentId == 0).ToReadOnly<TRecord>();
        if (rootNotebooks.Count > 0)
        {
            items = items.Except<IRecord>(rootNotebooks).ToReadOnly();
        }

        if (!doNotSetParents)
        {
            // Only child sources get parents filled. Afterwards, child media records that still
            // have no parent are removed.
            if (source is IChildSource childSource)
            {
                await FillParents(childSource, items.ToReadOnly<IChildRecord>(), status.CancellationToken);
                var noParent = items.OfType<IChildMediaRecord>().Where(r => !r.HasParent).ToReadOnly<TRecord>();
                items = items.Except<IRecord>(noParent).ToReadOnly();
            }
        }

        if (!doNotLoadAssociated)
        {
            // After associated loading, records whose required attachment could not be found are
            // removed.
            status.ThrowIfCancellationRequested();
            await LoadAssociatedRecords(items);
            var missingAttachments = items.OfType<IRecordWithAttachment>().Where(r => r.IsAttachmentRequired && r.Attachment is null).ToReadOnly<TRecord>();
            items = items.Except<IRecord>(missingAttachments).ToReadOnly();
        }

        records.AddRange(items.ToReadOnly<TRecord>());
        // Sorting happens after the drops, using the order of the cloned range, so the trim keeps
        // the first maxCount of the surviving records in that order.
        records.Sort(selectRange.Order.Comparison);

        if (liveMaxCount && records.Count > maxCount)
            records.RemoveRange(maxCount, records.Count - maxCount);

        var results = records.AsReadOnlyArray();

        // Callers that batch their own callback pass doNotInvokeCallback so records are not
        // registered twice.
        if (!doNotInvokeCallback)
        {
            await OnRecordsSelected(source, results);
        }
        return results;
    }

    protected IAsyncEnumerable<TRecord> SelectInternalAsync<TRecord>(IRecordSource<TRecord> source, IRecordRange range, bool doNotLoadAssociated = false, bool doNotSetParents = false) where TRecord : class, IRecord =>
        SelectInternalAsync<TRecord>(source, range, doNotLoadAssociated, doNotSetParents, ExecutionStatus.None);
    protected IAsyncEnumerable<TRecord> SelectInternalAsync<TRecord>(IRecordSource source, IRecordRange range, bool doNotLoadAssociated = false, bool doNotSetParents = false) where TRecord : class, IRecord =>
        SelectInternalAsync<TRecord>(source, range, doNotLoadAssociated, doNotSetParents, ExecutionStatus.None);
    /// <summary>
    /// Streaming form of SelectInternal with the same range narrowing. Each item gets its own
    /// parent fill and associated load, so each can cost extra queries. Items not of TRecord are
    /// skipped. Nothing is removed, sorted or trimmed, and no callback is invoked.
    /// </summary>
    protected async IAsyncEnumerable<TRecord> SelectInternalAsync<TRecord>(IRecordSource source, IRecordRange range, bool doNotLoadAssociated, bool doNotSetParents, IExecutionStatus status) where TRecord : class, IRecord
    {
        if (range?.MaxCount == 0)
            yield break;

        var selectRange = range?.Clone() ?? new RecordRange();
        selectRange.Filter ??= source.GetDefaultFilter();
        selectRange.Order ??= source.GetDefaultOrder();
        var liveMaxCount = range?.HasMaxCount ?? false;

        if (selectRange.Skip == 0)
        {
            var primaryKeys = ReadOnlyArray<int>.Empty;
            var selectFilter = selectRange.Filter;
            switch (selectFilter)
            {
                case PrimaryKeyInFilter pkInFilter:
                    primaryKeys = pkInFilter.Values.Where(v => v > 0).ToReadOnly();
                    break;
                case PrimaryKeyFilter pkFilter:
                    primaryKeys = pkFilter.Value.AsReadOnlyArrayOf();
                    break;
            }
            if (primaryKeys.Count > 0)
            {
                if (!liveMaxCount || selectRange.MaxCount > primaryKeys.Count)
                    selectRange.MaxCount = primaryKeys.Count;
            }
        }

        var items = await Run(s => ((IDatabase)Database).SelectAsync(Transaction, source, selectRange, status != ExecutionStatus.None ? new ExecutionStatus(status, s.CancellationToken) : s), status.CancellationToken);
        await foreach (var item in items!)
        {
            var asReadOnly = item.AsReadOnlyArrayOf();
            if (!doNotSetParents)
            {
                if (source is IChildSource childSource)
                {
                    await FillParents(childSource, asReadOnly.ToReadOnly<IChildRecord>(), status.CancellationToken);
                }
            }

            if (!doNotLoadAssociated)
            {
                status.ThrowIfCancellationRequested();
                await LoadAssociatedRecords(asReadOnly);
            }

            if (item is TRecord t)
                yield return t;
        }
    }

    /// <summary>
    /// Returns one field per primary key as a map. CancellationToken.None is passed to Run, and the
    /// database gets the Run status's token.
    /// </summary>
    protected Task<Dictionary<int, TValue>> SelectFieldByPrimaryKeyInternal<TValue>(IRecordSource source, string fieldName, IRecordRange? range) =>
        Run(t => ((IDatabase)Database).SelectFieldByPrimaryKey<TValue>(Transaction, source, fieldName, range, t.CancellationToken), CancellationToken.None);

    /// <summary>
    /// Links annotations that share L3 ids. Partner treatments and clips that are not already among
    /// the inputs are loaded by primary key. Each loaded partner's SharedAnnotations becomes itself
    /// plus the inputs it lists. Example: input A (AutoId 5) lists [8]. Treatment 8 is loaded and
    /// lists [5]. Then 8 holds [8, A] and A holds [A, 8].
    /// </summary>
    private async Task<RecordList<IAnnotationRecord>> FillAnnotations(IReadOnlyArray<IAnnotationRecord> records)
    {
        if (records.Count == 0)
            return [];

        records = records.SelectDistinctToArray().AsReadOnlyArray();

        var all = new RecordList<IAnnotationRecord>();
        all.AddRange(records);

        var existingL3Ids = records.SelectToReadOnly(t => t.AutoId);
        var otherTreatmentRange = new RecordRange(new PrimaryKeyInFilter(records.SelectMany(t => t.GetSharedL3Ids<Treatment>()).Except(existingL3Ids).Distinct().ToArray()));
        // Partners are loaded without associated records, so filling annotations does not call
        // back into LoadAssociatedRecords from here.
        var otherTreatments = await SelectInternal<Treatment>(Sources.Treatments, otherTreatmentRange, doNotLoadAssociated: true, doNotSetParents: false, doNotInvokeCallback: false);
        var clipRange = new RecordRange(new PrimaryKeyInFilter(records.SelectMany(t => t.GetSharedL3Ids<Clip>()).Except(existingL3Ids).Distinct().ToArray()));
        var clips = await SelectInternal<Clip>(Sources.Clips, clipRange, doNotLoadAssociated: true, doNotSetParents: false, doNotInvokeCallback: false);
        var notFilled = otherTreatments.ToReadOnly().Concat<IAnnotationRecord>(clips);
        foreach (var ann in notFilled)
        {
            var ids = ann.GetSharedL3Ids();
            var matching = records.Where(i => ids.Contains(i.AutoId));
            ann.SharedAnnotations.SetItems(matching.Prepend(ann).ToReadOnly());
        }
        all.AddRange(notFilled);

        // Each input's list starts with itself, followed by every shared id found among the inputs
        // and the loaded partners. Ids with no loaded match are left out.
        foreach (var t in records)
        {
            var shared = new List<IAnnotationRecord>() { t };
            foreach (var id in t.GetSharedL3Ids())
            {
                var sharedT = all.FindByPrimaryKey(id);
                if (sharedT is not null)
                    shared.Add(sharedT);
            }
            t.SharedAnnotations.SetItems(shared.AsReadOnlyArray());
        }

        all.InsertRange(0, records);

        return all;
    }

    /// <summary>
    /// Resolves attachments from their stored id paths. Each path is joined with dots into a key,
    /// so records with the same path share one bucket. Each position of the path goes to that
    /// level's filter, each level is queried once, and a media record is assigned only to the
    /// bucket whose key equals its DatabaseId string. Example: path [12, 40] gives key "12.40". The
    /// L2 record "12.40" is assigned; L1 record 12 is loaded but only fills paths "12".
    /// </summary>
    private async Task<RecordList<IMediaRecord>> FillAttachments(IReadOnlyArray<IRecordWithAttachment> records)
    {
        if (records.Count == 0)
            return [];

        PrimaryKeyInFilter? l1Filters = null;
        PrimaryKeyInFilter? l2Filters = null;
        PrimaryKeyInFilter? l3Filters = null;
        PrimaryKeyInFilter? l4Filters = null;

        var filledByAttachmentId = new Dictionary<string, List<IRecordWithAttachment>>();
        foreach (var r in records)
        {
            var attachmentIds = r.AttachmentDatabaseId.ToArray();
            // A notebook with no attachment id falls back to parsing ids from its Name. When
            // parsing fails, the notebook is skipped and its attachment stays null.
            if (attachmentIds.Length == 0 && r is Notebook notebookAttachment)
            {
                if (!DatabaseId.TryParseIds(notebookAttachment.Name, out attachmentIds))
                    continue;
            }
            
            if (attachmentIds.Length > 0)
            {
                var attachmentKey = string.Join(".", attachmentIds);
                if (!filledByAttachmentId.TryGetValue(attachmentKey, out var filledWithAttachment))
                {
                    filledWithAttachment = [];
                    filledByAttachmentId.Add(attachmentKey, filledWithAttachment);
                }
                filledWithAttachment.Add(r);
                if (attachmentIds.Length > 0)
                {
                    l1Filters ??= new(0);
                    l1Filters!.Values.Add(attachmentIds[0]);
                }
                if (attachmentIds.Length > 1)
                {
                    l2Filters ??= new();
                    l2Filters!.Values.Add(attachmentIds[1]);
                }
                if (attachmentIds.Length > 2)
                {
                    l3Filters ??= new();
                    l3Filters!.Values.Add(attachmentIds[2]);
                }
                if (attachmentIds.Length > 3)
                {
                    l4Filters ??= new();
                    l4Filters!.Values.Add(attachmentIds[3]);
                }
            }
        }

        var mediaRecords = new RecordList<IMediaRecord>();
        // One range object is reused across levels. The filter is swapped before each query, and
        // the queries run one after another.
        var selectRange = new RecordRange();
        if (l1Filters is not null)
        {
            selectRange.Filter = l1Filters;
            l1Filters.Values.Sort();
            l1Filters.Values.DedupeByEquivalence();
            // These reads use the full Select path, so attachments get their own associated
            // records and the callback.
            var selected = await Select<IL1Media>(Sources.L1Media, selectRange);
            mediaRecords.AddRange(selected);
        }
        if (l2Filters is not null)
        {
            selectRange.Filter = l2Filters;
            l2Filters.Values.Sort();
            l2Filters.Values.Dedupe();
            var selected = await Select<IL2Media>(Sources.L2Media, selectRange);
            mediaRecords.AddRange(selected);
        }
        if (l3Filters is not null)
        {
            selectRange.Filter = l3Filters;
            l3Filters.Values.Sort();
            l3Filters.Values.Dedupe();
            var selected = await Select<IL3Media>(Sources.L3Media, selectRange);
            mediaRecords.AddRange(selected);
        }
        if (l4Filters is not null)
        {
            selectRange.Filter = l4Filters;
            l4Filters.Values.Sort();
            l4Filters.Values.Dedupe();
            var selected = await Select<IL4Media>(Sources.L4Media, selectRange);
            mediaRecords.AddRange(selected);
        }

        // A level query can return records whose ids belong to other paths, because level filters
        // pool ids across records. The string key comparison keeps those from being assigned.
        foreach (var media in mediaRecords)
        {
            if (filledByAttachmentId.ContainsKey(media.DatabaseId.ToString()))
            {
                foreach (var r in filledByAttachmentId[media.DatabaseId.ToString()])
                {
                    r.Attachment = media;
                }
            }
        }
        return mediaRecords;
    }

    /// <summary>
    /// Loads the notebooks named by SelectNotebookKeys for the children's parent keys, keeping
    /// positive keys only. It then links every child and every loaded notebook whose Parent is
    /// unset and ParentId is positive to the loaded notebook with that AutoId. Because loaded
    /// notebooks are walked too, they get linked to each other.
    /// </summary>
    private async Task FillParents(IReadOnlyArray<Notebook> children, CancellationToken cancellationToken)
    {
        var parentKeys = children.SelectDistinctToArray(c => c.ParentPrimaryKey);
        var source = Sources.Notebooks;
        var notebookKeys = await Run(s =>
        {
            new ExecutionStatus(cancellationToken);
            return Database.SelectNotebookKeys(Transaction, parentKeys.AsReadOnlyArray(), cancellationToken);
        }, cancellationToken);
        var primaryKeys = notebookKeys.SelectMany(n => n.ToArray()).Where(n => n > 0).ToReadOnly();
        var selectRange = new RecordRange()
        {
            Filter = new PrimaryKeyInFilter(primaryKeys),
            Order = RecordOrder.ByPrimaryKey(Sources.Notebooks),
        };
        // All three flags are set, so these notebooks get no associated records, no parent fill of
        // their own and no callback.
        var parents = await SelectInternal<Notebook>(source, selectRange, doNotLoadAssociated: true, doNotSetParents: true, doNotInvokeCallback: true);
        var parentsByKey = parents.ToDictionary(p => p.AutoId);

        foreach (var child in children.Concat(parents))
        {
            if (child.Parent is null && child.ParentId > 0 && parentsByKey.TryGetValue(child.ParentId, out var parent))
            {
                child.Parent = parent;
            }
        }
    }

    /// <summary>
    /// Sets Parent on child records. Notebook children are handed to the notebook overload. For
    /// media, parent media types come from the children's types, and only the first of L1 to L4
    /// that serves any of those types is queried.
    /// </summary>
    private async Task FillParents(IChildSource childSource, IReadOnlyArray<IChildRecord> children, CancellationToken cancellationToken)
    {
        if (children.Count == 0)
            return;

        // Children are ordered by parent key so they can be merged with parents ordered by primary
        // key.
        children = children.OrderBy(r => r.ParentPrimaryKey).ToReadOnly();
        var parentKeys = children.SelectDistinctToArray(c => c.ParentPrimaryKey);

        var parents = ReadOnlyArray<IParentRecord>.Empty;
        if (childSource is NotebookRecordSource)
        {
            await FillParents(children.ToReadOnlyWhereOfType<Notebook>(), cancellationToken);
            return;
        }

        var childTypes = children.SelectDistinctToArray(r => ((IMediaRecord)r).MediaType);
        var parentTypes = childTypes.SelectDistinctToArray(m => m.GetParentMediaType());
        var types = parentTypes.SelectDistinctToArray(m => m.ToType());
        var parentSource = new IRecordSource[] { Sources.L1Media, Sources.L2Media, Sources.L3Media, Sources.L4Media }.FirstOrDefault(s => types.Any(t => s.IsSourceForAnyType(t)));
        if (parentSource is not null)
        {
            var selectRange = new RecordRange()
            {
                Filter = new RecordFilterList(
                    new MediaTypeInFilter(parentTypes),
                    new PrimaryKeyInFilter(parentKeys)),
                Order = RecordOrder.ByPrimaryKey(parentSource),
            };
            // Parents are read through the full select path, so their own parents and associated
            // records are filled as part of this read.
            parents = await SelectInternal<IParentRecord>(parentSource, selectRange, doNotLoadAssociated: false, doNotSetParents: false, doNotInvokeCallback: false);
        }

        if (parents.Count == 0)
            return;

        // Two-pointer merge. Children before a parent's key are passed over, and each run of equal
        // keys gets that parent. Example: parents [2, 5] and children's parent keys [2, 2, 4, 5]:
        // the child with key 4 stays without a parent.
        var index = 0;
        foreach (var parent in parents.Cast<IParentRecord>())
        {
            while (index < children.Count && children[index].ParentPrimaryKey != parent.PrimaryKey)
            {
                index++;
            }
            while (index < children.Count && children[index].ParentPrimaryKey == parent.PrimaryKey)
            {
                children[index].Parent = parent;
                index++;
            }
        }

        await LoadAssociatedRecords(parents);

        if (parentSource is IChildSource p)
        {
            await FillParents(p, parents.ToReadOnly<IChildRecord>(), cancellationToken);
        }
    }

    /// <summary>
    /// Holders are grouped by AutoId, separately for L2 and L3 media. Holders of any other type are
    /// never filled here. One query fetches limits for both id lists, ORed together.
    /// </summary>
    private async Task<IReadOnlyArray<Limit>> FillLimits(IReadOnlyArray<IHasLimit> hasLimits)
    {
        if (hasLimits.Count == 0)
            return ReadOnlyArray<Limit>.Empty;

        var limitOfsByL2Id = hasLimits.OfType<IL2Media>().Cast<IHasLimit>().GroupBy(s => s.AutoId).ToDictionary();
        var limitOfsByL3Id = hasLimits.OfType<IL3Media>().Cast<IHasLimit>().GroupBy(s => s.AutoId).ToDictionary();

        var filter = new RecordFilterList(RecordFilterCombineMethod.Or);
        var limitL2Ids = limitOfsByL2Id.Keys
            .Distinct()
            .OrderBy(i => i)
            .ToList();
        var limitL3Ids = limitOfsByL3Id.Keys
            .Distinct()
            .OrderBy(i => i)
            .ToList();
        if (limitL2Ids.Count > 0)
            filter.Add(new LimitL2Filter(limitL2Ids));
        if (limitL3Ids.Count > 0)
            filter.Add(new LimitL3Filter(limitL3Ids));

        var limits = await Select(Sources.Limits, new RecordRange(filter));

        // A limit with no positive L3Id belongs to L2 holders with its L2Id, and one with a
        // positive L3Id belongs to L3 holders. Example: L2Id 4 and L3Id 0 go to every L2 holder
        // with AutoId 4.
        foreach (var limit in limits)
        {
            if (limit.L3Id <= 0 && limitOfsByL2Id.TryGetValue(limit.L2Id, out var ofs))
            {
                foreach (var o in ofs)
                {
                    o.Limit = limit;
                }
            }
            else if (limit.L3Id > 0 && limitOfsByL3Id.TryGetValue(limit.L3Id, out ofs))
            {
                foreach (var o in ofs)
                {
                    o.Limit = limit;
                }
            }
        }

        return limits;
    }

    /// <summary>
    /// Only L1 media holders are considered. Other IHasTranscript records in the input keep a null
    /// transcript.
    /// </summary>
    private async Task<IReadOnlyArray<Transcript>> FillTranscripts(IReadOnlyArray<IHasTranscript> hasTranscripts)
    {
        if (hasTranscripts.Count == 0)
            return ReadOnlyArray<Transcript>.Empty;

        var transcriptOfsByL1Id = new Dictionary<int, List<IHasTranscript>>();
        var filter = new L1IdInFilter();
        foreach (var a in hasTranscripts)
        {
            if (a is IL1Media l1)
            {
                // Inputs sharing an L1 AutoId are grouped, so each id is requested once and all of
                // them receive the transcript. The indexer below throws if a transcript comes back
                // for an L1Id that was not requested.
                if (!transcriptOfsByL1Id.TryGetValue(l1.AutoId, out var holders))
                {
                    transcriptOfsByL1Id.Add(l1.AutoId, holders = new List<IHasTranscript>());
                    filter.Values.Add(l1.AutoId);
                }
                holders.Add(a);
            }
        }

        // Transcripts are read through the full select path, so they get associated records and
        // the callback.
        var transcripts = await SelectInternal<Transcript>(Sources.Transcripts, new RecordRange(filter), doNotLoadAssociated: false, doNotSetParents: false, doNotInvokeCallback: false);
        foreach (var t in transcripts)
        {
            foreach (var a in transcriptOfsByL1Id[t.L1Id])
                a.Transcript = t;
        }

        return transcripts;
    }

    /// <summary>
    /// Reads the stored Children value of each given parent key. The guard requires a Children
    /// field on the source, and it runs before the empty-input check.
    /// </summary>
    private async Task<IDictionary<int, int>> GetChildCounts(IRecordSource parentSource, int[] parentKeys, CancellationToken token)
    {
        Guard.IsTrue(parentSource.FieldInfo.Contains(nameof(IParentRecord.Children)), "hasChildren");

        if (parentKeys.Length == 0)
            return new Dictionary<int, int>();

        token.ThrowIfCancellationRequested();

        var range = new RecordRange(new PrimaryKeyInFilter(parentKeys));
        return await SelectFieldByPrimaryKeyInternal<int>(parentSource, nameof(IParentRecord.Children), range);
    }

    /// <summary>
    /// Walks down one generation per call, adding one count of the child media type for every child
    /// row returned. Children with a positive Children value become the next generation's parents.
    /// The walk stops when there are no such children or the next level has no child media type.
    /// </summary>
    private async Task GetDescendantCounts(IMediaRecordSource childSource, int[] parentKeys, IDictionary<MediaType, int> counts, CancellationToken token)
    {
        var parentType = (childSource as IChildSource)?.ParentType;
        if (parentType is null ||
            parentKeys.Length == 0 ||
            !childSource.FieldInfo.Contains(nameof(IParentRecord.Children)))
        {
            return;
        }

        var parentMediaType = MediaRecord.GetMediaType(parentType);
        var childMediaType = parentMediaType.GetChildMediaType();
        var filter = new RecordFilterList(RecordFilterCombineMethod.And) { new ParentKeyInFilter((IChildSource)childSource, parentKeys) };
        if (childMediaType is not MediaType.None)
        {
            filter.Add(new MediaTypeInFilter(new[] { childMediaType }));
        }
        var range = new RecordRange(filter);
        var parentKeysWithChildren = await SelectFieldByPrimaryKeyInternal<int>(childSource, "Children", range);

        var nextGenerationParentKeys = new List<int>();
        var admittedChildKeys = new List<int>();
        // For notebook or script parents, each row's value is also used as a primary key to read
        // SourceType. Every value that parses as a MediaType adds one count of that type, and
        // Enum.TryParse also accepts numeric strings.
        var canHaveAdmittedChildren = parentType == typeof(Notebook) || typeof(IScriptRecord).IsAssignableFrom(parentType);
        foreach (var ofs in parentKeysWithChildren)
        {
            token.ThrowIfCancellationRequested();

            // AddMediaTypeCount rejects MediaType.None, so a child type of None reaching this
            // point with rows throws.
            AddMediaTypeCount(childMediaType, 1, counts);
            if (canHaveAdmittedChildren)
            {
                admittedChildKeys.Add(ofs.Value);
            }
            if (ofs.Value > 0)
            {
                nextGenerationParentKeys.Add(ofs.Key);
            }
        }

        if (canHaveAdmittedChildren && admittedChildKeys.Count > 0)
        {
            var range2 = new RecordRange(new PrimaryKeyInFilter(admittedChildKeys.ToArray()));
            var secondGenFieldValues = await SelectFieldByPrimaryKeyInternal<int>(childSource, nameof(IChildMediaRecord.SourceType), range2);
            foreach (var kv in secondGenFieldValues)
            {
                if (Enum.TryParse<MediaType>(kv.Value.ToString(), out var type))
                    AddMediaTypeCount(type, 1, counts);
            }
        }

        if (nextGenerationParentKeys.Count == 0)
            return;

        childMediaType = childMediaType.GetChildMediaType();
        if (childMediaType is MediaType.None)
            return;

        childSource = (IMediaRecordSource)GetSource(childMediaType)!;
        await GetDescendantCounts(childSource, [.. nextGenerationParentKeys], counts, token);
    }

    /// <summary>
    /// Loads the notebooks' children first. A notebook with an attachment counts the attachment's
    /// type and, when the attachment can have children, that attachment's descendants. A notebook
    /// without an attachment is counted through its children instead.
    /// </summary>
    private async Task CountMediaTypes(IReadOnlyArray<Notebook> notebooks, IDictionary<MediaType, int> counts, CancellationToken token)
    {
        await LoadChildren(notebooks, token);

        foreach (var notebook in notebooks)
        {
            token.ThrowIfCancellationRequested();

            var attachmentType = notebook.Attachment?.MediaType ?? MediaType.None;
            if (attachmentType != MediaType.None)
            {
                AddMediaTypeCount(attachmentType, 1, counts);
                if (notebook.Attachment is IParentMediaRecord attachmentParent && attachmentParent.MediaType.GetChildMediaType() != MediaType.None)
                {
                    if (GetChildSource(attachmentParent) is IMediaRecordSource childSource)
                    {
                        await GetDescendantCounts(childSource, [attachmentParent.PrimaryKey], counts, token);
                    }
                }
                continue;
            }

            await CountMediaTypes(notebook.Children.ReadOnly, counts, token);
        }
    }

    /// <summary>
    /// Adds to an existing count or creates the entry. MediaType.None goes to
    /// Guard.ThrowUnexpected.
    /// </summary>
    private static void AddMediaTypeCount(MediaType mediaType, int count, IDictionary<MediaType, int> counts)
    {
        if (mediaType == MediaType.None)
            Guard.ThrowUnexpected();

        if (!counts.ContainsKey(mediaType))
            counts.Add(mediaType, count);
        else
            counts[mediaType] += count;
    }

    /// <summary>
    /// Clears the dirty flag on every selected record and sets the global admitted flag when any
    /// media record is admitted. It registers change notifications only for a non-empty list from a
    /// source that tracks changes. Exceptions come back as a faulted task, so callers see them when
    /// they await.
    /// </summary>
    private Task OnRecordsSelected(IRecordSource source, IReadOnlyArray<IRecord> records)
    {
        try
        {
            foreach (var r in records)
            {
                // Clear dirty since records are fresh after a select
                r.ClearDirty();

                if (r is IMediaRecord m && m.IsAdmitted)
                {
                    Globals.HasAdmittedExhibits = true;
                }
            }

            if (records.Count == 0 || !source.TrackChanges)
                return Task.CompletedTask;

            DataMessenger.RegisterForChangeNotifications(records);

            return Task.CompletedTask;
        }
        catch (Exception e)
        {
            return Task.FromException(e);
        }
    }

    /// <summary>
    /// Groups records by source, keeping the last source while consecutive records still belong to
    /// it, so sorted input needs few lookups. Only IMediaRecord instances are added. A non-media
    /// record still creates an empty list for its source, which OnRecordsSelected then passes over
    /// as empty.
    /// </summary>
    private Dictionary<IRecordSource, List<IRecord>> ToDictionaryBySource(IReadOnlyArray<IRecord> records)
    {
        var dict = new Dictionary<IRecordSource, List<IRecord>>();

        IRecordSource? source = null;
        foreach (var r in records)
        {
            if (source is null || !source.IsSource(r))
            {
                source = GetSource(r)!;
            }

            if (!dict.TryGetValue(source, out var list))
            {
                list = [];
                dict.Add(source, list);
            }

            if (r is IMediaRecord mr)
            {
                list.Add(mr);
            }
        }

        return dict;
    }

    /// <summary>
    /// Set once in the constructor and used by all Find methods.
    /// </summary>
    protected IMediaFinder Finder { get; }
}
