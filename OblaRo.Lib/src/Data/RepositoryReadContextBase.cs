/*
 * Reads records from the database on the context's transaction and then fills in the records
 * related to them: parents, required attachments, limits, shared annotations, transcripts and
 * children. Each query runs inside a Run call, and every select overload funnels into
 * SelectInternal or SelectInternalAsync. SelectInternal calls FillParents and
 * LoadAssociatedRecords, and those call back into SelectInternal, so hydration recurses until a
 * pass finds nothing new. Records that end up without a required parent or attachment are dropped
 * from results. OnRecordsSelected then clears dirty flags and registers the records for change
 * notifications. The search, count, summary and id helpers are thin wrappers over single Database
 * queries, and the media finder routes its four level sources back through Select.
 */
using IFindMedia = OblaRo.Data.IMediaFinder;
using OblaRo.Collections;
using OblaRo.Comparers;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Threading;
using System.Collections;

namespace OblaRo.Data
{
    /// <summary>
    /// Read-side repository context. Source lookups and record creation are forwarded to the data
    /// context, and media search is forwarded to the finder built in the constructor.
    /// </summary>
    internal abstract class RepositoryReadContextBase : RepositoryContext, IRepositoryReadContext
    {
        #region Constructors

        /// <summary>
        /// Builds the media finder from four level sources. Each source calls Select on the
        /// matching Sources level, so finder queries get the same hydration, record dropping and
        /// change registration as any other select.
        /// </summary>
        protected RepositoryReadContextBase(DatabaseAccess access, WorkOperationBase operation, TransactionQueue transactions, Repository owner) :
            base(access, operation, transactions, owner)
        {
            // The lambdas capture this and read Sources only when the finder runs a query, not
            // when the constructor runs.
            this.Finder = new MediaFinder(
                new RecordFinderSource<IL1Media>(r => this.Select(this.Sources.L1Media, r)),
                new RecordFinderSource<IL2Media>(r => this.Select(this.Sources.L2Media, r)),
                new RecordFinderSource<IL3Media>(r => this.Select(this.Sources.L3Media, r)),
                new RecordFinderSource<IL4Media>(r => this.Select(this.Sources.L4Media, r)));
        }

        #endregion
        #region IRecordSourceProvider implementation

        /// <summary>
        /// Each GetSource overload, and each GetChildSource overload below, casts the data
        /// context's record sources to IRecordSourceProvider and returns whatever that provider
        /// resolves.
        /// </summary>
        public IRecordSource<TRecord> GetSource<TRecord>() where TRecord : class, IRecord
        {
            return ((IRecordSourceProvider)this.DataContext.RecordSources).GetSource<TRecord>();
        }
        public IRecordSource GetSource(Type type)
        {
            return ((IRecordSourceProvider)this.DataContext.RecordSources).GetSource(type);
        }
        public IRecordSource GetSource(MediaType mediaType)
        {
            return ((IRecordSourceProvider)this.DataContext.RecordSources).GetSource(mediaType);
        }
        public IRecordSource GetSource(RecordSourceLocation location)
        {
            return ((IRecordSourceProvider)this.DataContext.RecordSources).GetSource(location);
        }
        public IRecordSource GetSource(IRecord record)
        {
            return ((IRecordSourceProvider)this.DataContext.RecordSources).GetSource(record);
        }

        /// <summary>
        /// Returns the source that holds the children of records from the given source, as resolved
        /// by the data context's provider.
        /// </summary>
        public IChildSource GetChildSource(IRecordSource source)
        {
            return ((IRecordSourceProvider)this.DataContext.RecordSources).GetChildSource(source);
        }
        public IChildSource GetChildSource(IParentRecord parent)
        {
            return ((IRecordSourceProvider)this.DataContext.RecordSources).GetChildSource(parent);
        }
        /// <summary>
        /// Besides the child source, this overload hands back the filter that restricts rows to
        /// this parent's children. SelectChildren ANDs that filter with any caller filter.
        /// </summary>
        public IChildSource GetChildSource(IParentRecord parent, out IRecordFilter childFilter)
        {
            return ((IRecordSourceProvider)this.DataContext.RecordSources).GetChildSource(parent, out childFilter);
        }

        /// <summary>
        /// Calls the record sources directly rather than through the provider interface, and passes
        /// on a null result for a child that has no parent source.
        /// </summary>
        public IRecordSource? GetParentSource(IChildRecord child)
        {
            return this.DataContext.RecordSources.GetParentSource(child);
        }

        #endregion
        #region IRecordFactory implementation

        /// <summary>
        /// Records are created by the data context, not read from the database, so they skip the
        /// dirty clearing and change registration that selected records receive.
        /// </summary>
        public TRecord CreateRecord<TRecord>() where TRecord : class, IRecord
        {
            return this.DataContext.CreateRecord<TRecord>();
        }

        public IMediaRecord CreateRecord(MediaType mediaType)
        {
            return this.DataContext.CreateRecord(mediaType);
        }

        #endregion
        #region IFindMedia implementation

        /// <summary>
        /// Each finder call is forwarded through the IFindMedia alias. The finder's sources query
        /// through Select, so the results it returns are already hydrated.
        /// </summary>
        public Task<IReadOnlyArray<IMediaRecord>> Find(string searchTerm, IFindMediaOptions options, CancellationToken token)
        {
            return ((IFindMedia)Finder).Find(searchTerm, options, token);
        }
        public Task<IReadOnlyArray<IMediaRecord>> FindByMediaId(string mediaId, IFindMediaOptions options, CancellationToken token = default)
        {
            return ((IFindMedia)Finder).FindByMediaId(mediaId, options, token);
        }
        public Task<IReadOnlyArray<IMediaRecord>> FindByMediaId(IReadOnlyArray<MediaId> mediaIds, IFindMediaOptions options, CancellationToken token = default)
        {
            return ((IFindMedia)Finder).FindByMediaId(mediaIds, options, token);
        }
        /// <summary>
        /// The options argument may be null in this overload and the two below, and it is passed to
        /// the finder unchanged.
        /// </summary>
        public Task<IReadOnlyArray<IMediaRecord>> FindByBatesNumber(string batesNumber, IFindMediaOptions? options = null, CancellationToken token = default)
        {
            return ((IFindMedia)Finder).FindByBatesNumber(batesNumber, options, token);
        }
        public Task<IReadOnlyArray<IMediaRecord>> FindByBatesNumber(IReadOnlyArray<string> batesNumbers, IFindMediaOptions? options = null, CancellationToken token = default)
        {
            return ((IFindMedia)Finder).FindByBatesNumber(batesNumbers, options, token);
        }
        public Task<IReadOnlyArray<IMediaRecord>> FindByName(string name, IFindMediaOptions? options = null, CancellationToken token = default)
        {
            return ((IFindMedia)Finder).FindByName(name, options, token);
        }

        #endregion
        #region FindRecords

        /// <summary>
        /// Runs the search and the record load inside a single run operation, so both see the same
        /// transaction. The loaded records are grouped by source, OnRecordsSelected is called once
        /// per group after the run finishes, and the groups are joined into one composite array.
        /// </summary>
        public async Task<IReadOnlyArray<IRecord>> FindRecords(IRecordSearchOptions options, CancellationToken token = default)
        {
            var recordsBySource = await this.Run(t =>
            {
                // Reduces each hit to its most specific id. A hit with a link id resolves to the
                // link, a hit with only scene and media ids resolves to the scene, and a hit with
                // only a media id resolves to the media.
                var databaseIds = Database.SelectIds(this.Transaction, options, token).Select(i => i.LinkDatabaseId ?? i.SceneDatabaseId ?? i.MediaDatabaseId)
                    .ToReadOnly();

                var records = Database.Select(this.Transaction, databaseIds, token);

                return ToDictionaryBySource(records);

            }, token);

            // The callbacks run after the run operation has completed, and each group is
            // registered against its own source, which decides whether changes are tracked.
            foreach (var kvp in recordsBySource)
            {
                await this.OnRecordsSelected(kvp.Key, kvp.Value.AsReadOnlyArray());
            }

            // The result is laid out group by group, so records from the same source sit together
            // rather than in the order the database returned them.
            return new CompositeReadOnlyArray<IRecord>(recordsBySource.Values.Select(v => v.AsReadOnlyArray())
                .ToArray(), true);
        }

        public async Task<IReadOnlyArray<IRecord>> FindRecords(IReadOnlyArray<DatabaseId> databaseIds, CancellationToken token = default)
        {
            // An empty id list returns at once without starting a run operation.
            if (databaseIds.Count == 0) return ReadOnlyArray<IRecord>.Empty;

            var recordsBySource = await this.Run(t =>
            {
                var records = Database.Select(this.Transaction, databaseIds, token);

                return ToDictionaryBySource(records);

            }, token);

            foreach (var kvp in recordsBySource)
            {
                await this.OnRecordsSelected(kvp.Key, kvp.Value.AsReadOnlyArray());
            }

            return new CompositeReadOnlyArray<IRecord>(recordsBySource.Values.Select(v => v.AsReadOnlyArray())
                .ToArray(), true);
        }

        #endregion
        #region Counting
        /// <summary>
        /// Reports whether a non-phantom record still has a row that survives a normal select.
        /// Because the lookup goes through Select with full hydration, a record whose required
        /// attachment or parent cannot be loaded is dropped by SelectInternal and reported as not
        /// existing.
        /// </summary>
        public async Task<bool> Exists(IRecord? record)
        {
            if (record == null || record.IsPhantom) return false;

            var source = ((IRecordSourceProvider)this.Sources).GetSource(record);
            // A record type that no source serves counts as not existing instead of throwing.
            if (source == null) return false;

            var filter = new PrimaryKeyFilter(record.PrimaryKey);
            // Caps the select at one row, because a primary key matches at most one record.
            var range = new RecordRange(filter, 1);

            var result = await this.Select(source, range);

            if (result.Count == 0) return false;

            // These guards check that the single row found has the same primary key as the record
            // that was asked about.
            Guard.IsCountBetween(1, 1, result, nameof(result));
            Guard.AreEqual(result[0].PrimaryKey, record.PrimaryKey, "key");

            return true;
        }

        #endregion
        #region Count

        /// <summary>
        /// A null filter is replaced by the source's default filter inside CountInternal.
        /// </summary>
        public Task<int> Count(IRecordSource source, IRecordFilter? filter = null)
        {
            return this.CountInternal(source, filter);
        }

        #endregion
        #region GetChildCount

        /// <summary>
        /// Reads the stored child count for one parent from its Children field. The key must lie
        /// between 1 and int.MaxValue. If the database returns no row for the key, the in-memory
        /// ChildCount is returned instead. The query uses CancellationToken.None, so it cannot be
        /// cancelled.
        /// </summary>
        public async Task<int> GetChildCount(IParentRecord parent)
        {
            if (parent is null) throw new ArgumentNullException(nameof(parent));

            int key = parent.PrimaryKey;
            Guard.IsBetween(1, int.MaxValue, key, nameof(key));

            var source = this.GetSource(parent);
            Guard.IsNotNull(source, nameof(source));

            var counts = await this.GetChildCounts(source, [key], CancellationToken.None);
            // The database count is used only when exactly one key came back and it is the
            // requested key.
            bool hasChildCount = counts.Keys.Count == 1 && counts.ContainsKey(key);

            if (!hasChildCount)
            {
                return parent.ChildCount;
            }

            Guard.IsTrue(hasChildCount, nameof(hasChildCount));

            return counts[key];
        }

        #endregion
        #region CountDescendants
        /// <summary>
        /// Counts media per media type across the given records, their descendants, any notebooks'
        /// attachments and those attachments' descendants. The keys are concatenated without
        /// removing duplicates, so media reached both directly and through an attachment counts
        /// once for each path. An empty input returns an empty dictionary before any query runs.
        /// </summary>
        public async Task<IDictionary<MediaType, int>> CountDescendants(IReadOnlyArray<IRecord> records, IExecutionStatus status)
        {
            if (records.Count == 0) return new Dictionary<MediaType, int>();

            status.ThrowIfCancellationRequested();

            var token = status.CancellationToken;

            var keys = records.ToDatabaseIds();

            var descendantKeys = await this.FindDescendantDatabaseIds(keys, token);

            // Roots and descendants are pooled before filtering, so a root that is itself media is
            // counted along with the media beneath it.
            var mediaKeys = keys.Concat([descendantKeys])
                .Where(k => k.IsMedia())
                .ToReadOnly();

            var notebookKeys = keys.Concat([descendantKeys])
                .Where(k => k.IsNotebook())
                .ToReadOnly();

            // Attachment lookups are made only when notebooks are present, which avoids two
            // queries when the records hold no notebooks.
            if (notebookKeys.Count > 0)
            {
                var attachmentKeys = await this.FindAttachmentDatabaseIds(notebookKeys, token);

                // The attachment ids themselves count when they are media, and their descendants
                // are then looked up separately.
                var attIds = attachmentKeys.SelectToReadOnly(k => k.DatabaseId);

                var attDescendantKeys = await this.FindDescendantDatabaseIds(attIds, token);

                mediaKeys = mediaKeys.Concat(attIds.Where(k => k.IsMedia()))
                    .Concat(attDescendantKeys.Where(k => k.IsMedia()))
                    .ToReadOnly();
            }

            var counts = new Dictionary<MediaType, int>();

            // Groups the media ids by the media type of their record type and records each group's
            // size. For example, three page ids and one document id give two entries, with counts
            // 3 and 1.
            foreach (var kvp in mediaKeys.GroupBy(k => k.RecordType.GetMediaType())
                .ToReadOnlyDictionary())
            {
                counts.Add(kvp.Key, kvp.Value.Count);
            }

            return counts;
        }
        /// <summary>
        /// Builds a summary of media counts, linked media, designations, segments and total
        /// duration for a set of root ids. An empty list returns an empty summary. The other paths
        /// widen the roots with notebook attachments before the scene, segment and duration queries
        /// run.
        /// </summary>
        public async Task<IMediaSummary> FindMediaSummary(IReadOnlyArray<DatabaseId> ids, CancellationToken token = default)
        {
            var summary = new MediaSummary();

            if (ids.Count == 0) return summary;

            token.ThrowIfCancellationRequested();

            // If all roots are documents, we don't need anything but the root document attachment count
            var documentType = typeof(Document);
            // The fast path applies only when every id's record type is exactly Document. A single
            // other type, or a subtype, sends the call down the general path.
            if (ids.All(i => i.RecordType == documentType))
            {
                var docKeys = ids.SelectToReadOnly(k => k.PrimaryKey);

                summary.Counts = await this.Run(t =>
                {
                    return Database.SelectDescendantCounts(this.Transaction, MediaType.Document, docKeys, token);

                }, token);

                return summary;
            }

            // rootKeys starts as the caller's ids and is widened with notebook attachments further
            // down, while ids itself stays as passed.
            var rootKeys = ids;

            // Descendants

            var descendantKeys = await this.FindDescendantDatabaseIds(rootKeys, token);

            var mediaKeys = rootKeys.Concat([descendantKeys])
                .Where(k => k.IsMedia())
                .ToReadOnly();

            // Duration is measured over the roots, without the media filter, plus any media
            // attachments of notebooks. Descendants are not included, so their time is not added
            // on top of their roots' time.
            var mediaKeysForDuration = rootKeys;

            var notebookKeys = rootKeys.Concat([descendantKeys])
                .Where(k => k.IsNotebook())
                .ToReadOnly();

            // Attachments

            if (notebookKeys.Count > 0)
            {
                var attachmentKeys = await this.FindAttachmentDatabaseIds(notebookKeys, token);

                var attIds = attachmentKeys.SelectToReadOnly(k => k.DatabaseId);

                // Distinct keeps an attachment that is also a root from appearing twice in the
                // segment and scene lookups that follow.
                rootKeys = rootKeys.Concat(attIds).Distinct().ToReadOnly();

                var attDescendantKeys = await this.FindDescendantDatabaseIds(attIds, token);

                mediaKeys = mediaKeys.Concat(attIds.Where(k => k.IsMedia()))
                    .Concat(attDescendantKeys.Where(k => k.IsMedia()))
                    .ToReadOnly();

                // Only attachments that are themselves media are added to the duration keys. Their
                // descendants are not.
                mediaKeysForDuration = mediaKeysForDuration.Concat(attIds.Where(k => k.IsMedia()))
                    .ToReadOnly();
            }

            // Linked Notes

            var sceneOrScriptKeys = rootKeys
                .Where(k => k.IsScript() || k.IsScene())
                .ToReadOnly();

            // The counts are built the same way as in CountDescendants, one entry per media type
            // with the number of ids of that type.
            var counts = new Dictionary<MediaType, int>();

            foreach (var kvp in mediaKeys.GroupBy(k => k.RecordType.GetMediaType())
                .ToReadOnlyDictionary())
            {
                counts.Add(kvp.Key, kvp.Value.Count);
            }

            summary.Counts = counts;

            // Runs only when scene or script ids are among the widened roots. Otherwise
            // LinkedMedia and Designations keep whatever values a new MediaSummary holds.
            if (sceneOrScriptKeys.Count > 0)
            {
                var sceneChildKeys = await this.FindOwnedAttachmentDatabaseIdsByScene(sceneOrScriptKeys, token);

                // Of the ids owned by the scenes and scripts, only Link ids go on to the
                // attachment lookup.
                var sceneChildLinkKeys = sceneChildKeys.Where(k => k.Is<Link>())
                    .ToReadOnly();

                var mediaAttachmentKeys = await this.FindAttachmentDatabaseIds(sceneChildLinkKeys, token);

                // Keeps attachments whose root is a Document and reports each one by that root id,
                // together with a MediaId built from the attachment's media id.
                var linkedMedia = mediaAttachmentKeys.Where(k => k.DatabaseId.FindRoot().Is<Document>())
                    .Select(k => new MediaDatabaseKey(k.DatabaseId.FindRoot(), new MediaId(k.MediaId.Id)))
                    .ToReadOnly();

                summary.LinkedMedia = linkedMedia;

                // Designations

                var designations = await this.FindDesignationSummaries(sceneOrScriptKeys, token);

                summary.Designations = designations;
            }

            // Segments

            var segments = await this.FindSegmentSummaries(rootKeys, token);

            // Segments are looked up over the widened roots, so scenes reached through notebooks
            // contribute segments as well.
            summary.Segments = segments;

            /* Duration
             * 
             * Lazy caching each db call is too slow when checking each item's duration for selection in report editor
             * Check cumulative durations of all segments instead 
             */

            var duration = await this.FindDuration(mediaKeysForDuration, token);

            // DWS cut clips may exist that don't belong to any scene or design record.
            // Check cumulative durations of all segments instead.
            if (duration == TimeSpan.Zero)
            {
                // Falls back to the sum of segment durations. DefaultIfEmpty supplies one zero
                // TimeSpan when there are no segments, so the sum is zero rather than failing. For
                // example, segments of 2 s and 3 s give 5 s.
                duration = summary.Segments.Select(s => s.Duration)
                    .DefaultIfEmpty()
                    .Sum();
            }

            summary.TotalDuration = duration;

            return summary;
        }
        #endregion
        #region FindNotebooks
        /// <summary>
        /// Loads the notebooks under a parent, with their attachments, in one query. They are
        /// registered against the Notebooks source, but none of SelectInternal's parent filling or
        /// hydration is applied.
        /// </summary>
        public async Task<IReadOnlyArray<Notebook>> FindNotebooks(Notebook parent, IExecutionStatus? status = null)
        {
            var ct = status?.CancellationToken ?? default; // already captured in run operation
            var notebooks = await this.Run(t => Database.SelectNotebooksWithAttachments(this.Transaction, parent, ct), ct);

            await this.OnRecordsSelected(this.DataContext.RecordSources.Notebooks, notebooks);
            return notebooks;
        }

        #endregion
        #region FindScripts

        /// <summary>
        /// Scripts of the given media type are registered against the L1Media source after the
        /// query.
        /// </summary>
        public async Task<IReadOnlyArray<IScriptRecord>> FindScripts(MediaType scriptMediaType, IExecutionStatus? status = null)
        {
            var ct = status?.CancellationToken ?? default; // already captured in run operation
            var scripts = await this.Run(t => Database.SelectScripts(this.Transaction, scriptMediaType, ct), ct);

            await this.OnRecordsSelected(this.DataContext.RecordSources.L1Media, scripts);
            return scripts;
        }

        #endregion
        #region FindScenes
        /// <summary>
        /// Returns the scenes exactly as the query produced them, with no OnRecordsSelected call,
        /// so their dirty flags and change registration are left unchanged.
        /// </summary>
        public Task<IReadOnlyArray<ISceneRecord>> FindScenes(IScriptRecord parent, IExecutionStatus? status = null)
        {
            return this.Run(t => Database.SelectScenesWithAttachments(this.Transaction, parent, status?.CancellationToken ?? default));
        }
        #endregion
        #region FindPaths

        /// <summary>
        /// Resolves paths for the ids using the case's path settings. If no case context can be
        /// held, the result is empty, just as it is for an empty id list.
        /// </summary>
        public async Task<IReadOnlyArray<string>> FindPaths(IReadOnlyArray<DatabaseId> ids, CancellationToken token = default)
        {
            if (ids.Count == 0) return ReadOnlyArray<string>.Empty;

            if (!CaseContext.TryHold(out var caseContext))
            {
                return ReadOnlyArray<string>.Empty;
            }

            // The using block keeps the case context held until the awaited query has finished,
            // because its CasePaths are read inside the run operation.
            using (caseContext)
            {
                var result = await this.Run(t =>
                {
                    return Database.SelectPaths(this.Transaction, ids, caseContext.CasePaths, token);

                }, token);

                return result;
            }
        }

        #endregion
        #region FindSceneIdsByHighlighter

        /// <summary>
        /// An empty highlighter list returns a new empty dictionary without running a query.
        /// </summary>
        public async Task<Dictionary<DatabaseId, int>> FindSceneIdsByHighlighter(IReadOnlyArray<int> highlighterIds, CancellationToken token = default)
        {
            if (highlighterIds.Count == 0) return [];

            return await this.Run(t =>
            {
                return Database.SelectSceneIdsByHighlighterId(this.Transaction, highlighterIds, token);

            }, token);
        }

        #endregion
        #region FindRecordsHavingAttachment

        /// <summary>
        /// Finds scenes, links and notebooks whose attachment is one of the given media ids, or a
        /// descendant of one when includeDescendants is set. Each set is selected with full
        /// hydration, parent filling and change registration. The three result lists are combined
        /// in the order scenes, links, notebooks. An empty input or an unavailable case context
        /// returns an empty array.
        /// </summary>
        public async Task<IReadOnlyArray<IRecordWithAttachment>> FindRecordsHavingAttachment(IReadOnlyList<DatabaseId> attachmentIds, bool includeDescendants = false)
        {
            if (!attachmentIds.Any()) return ReadOnlyArray<IRecordWithAttachment>.Empty;

            if (!CaseContext.TryHold(out var caseContext))
            {
                return ReadOnlyArray<IRecordWithAttachment>.Empty;
            }

            using (caseContext)
            {
                var hasAttachment = new RecordList<IRecordWithAttachment>();

                // Ids that are not media are ignored, and duplicates are removed before the
                // filters are built.
                var ids = attachmentIds.Where(i => i.IsMedia())
                    .Distinct()
                    .ToArray();

                var scenesFilter = new RecordFilterList(RecordFilterCombineMethod.Or);
                var linkFilter = new RecordFilterList(RecordFilterCombineMethod.Or);
                var notebooksFilter = new RecordFilterList(RecordFilterCombineMethod.Or);

                if (includeDescendants)
                {
                    // Adds a prefix match for each id. The trailing dot makes "12.3" match
                    // "12.3.7" but not "12.30", so only true descendants are caught.
                    foreach (var descendantId in ids.Distinct())
                    {
                        // Check scene is a descendant of the notebook
                        scenesFilter.Add(new MediaAttachmentDatabaseIdBeginsWithFilter(descendantId + "."));

                        // Check link is a descendant of the notebook
                        linkFilter.Add(new MediaAttachmentDatabaseIdBeginsWithFilter(descendantId + "."));

                        // Notebooks also may include unselected descendants
                        notebooksFilter.Add(new NotebookAttachmentDatabaseIdBeginsWithFilter(descendantId + "."));
                    }
                }

                // Check if scene directly has the notebook as an attachment
                scenesFilter.Add(new MediaAttachmentDatabaseIdInFilter(ids));

                // Check if link directly has the notebook as an attachment
                linkFilter.Add(new MediaAttachmentDatabaseIdInFilter(ids));

                // Check if notebook directly has the notebook as an attachment
                notebooksFilter.Add(new NotebookAttachmentDatabaseIdInFilter(ids));

                // Scenes must have one of the three scene media types and also meet any one of the
                // attachment conditions, which are ORed together.
                scenesFilter = new RecordFilterList(
                    RecordFilterCombineMethod.And,
                    new MediaTypeInFilter(MediaType.DesignationScene, MediaType.MediaScene, MediaType.TimelineScene),
                    scenesFilter);

                // Links are limited to the Link media type in the same way. The notebook filter is
                // not wrapped, so notebooks match on attachment alone.
                linkFilter = new RecordFilterList(
                    RecordFilterCombineMethod.And, 
                    new MediaTypeInFilter(MediaType.Link),
                    linkFilter);

                var associatedScenes = await this.SelectInternal<IL2Media>(this.Sources.L2Media,
                    new RecordRange(scenesFilter), false, false, false);

                var associatedLinks = await this.SelectInternal<Link>(this.Sources.Links,
                    new RecordRange(linkFilter), false, false, false);

                var associatedNotebooks = await this.SelectInternal<Notebook>(this.Sources.Notebooks,
                    new RecordRange(notebooksFilter), false, false, false);

                // Scene results are converted through the non-generic array to ISceneRecord before
                // they are added to the combined list.
                hasAttachment.AddRange(((IReadOnlyArray)associatedScenes)
                    .ToReadOnly<ISceneRecord>());

                hasAttachment.AddRange(associatedLinks);
                hasAttachment.AddRange(associatedNotebooks);

                return hasAttachment.ReadOnly;
            }
        }

        #endregion
        #region FindDatabaseIdsHavingAttachments

        /// <summary>
        /// Returns matching ids straight from the database. No records are loaded, so nothing is
        /// hydrated or registered.
        /// </summary>
        public Task<IReadOnlyArray<DatabaseId>> FindDatabaseIdsHavingAttachments(IReadOnlyArray<DatabaseId> attachmentIds, bool includeAttachmentDescendants = false, CancellationToken token = default)
        {
            return this.Run(t =>
            {
                return Database.SelectIdsHavingAttachment(this.Transaction, attachmentIds, includeAttachmentDescendants, token);
            }, token);
        }

        #endregion
        #region FindDatabaseIds

        /// <summary>
        /// Maps primary keys in one source to full database ids with a single query.
        /// </summary>
        public Task<IReadOnlyArray<DatabaseId>> FindDatabaseIds(IRecordSource source, IReadOnlyArray<int> primaryKeys, CancellationToken token = default)
        {
            return this.Run(t =>
            {
                return Database.SelectIds(this.Transaction, source, primaryKeys, token);
            }, token);
        }

        #endregion
        #region FindDesignationRecords

        /// <summary>
        /// Returns designation summaries for the given scripts or scenes from a single query,
        /// without loading records.
        /// </summary>
        public Task<IReadOnlyArray<IDesignationSummary>> FindDesignationSummaries(
            IReadOnlyArray<DatabaseId> scriptOrSceneIds, CancellationToken token = default)
        {
            return this.Run(t =>
            {
                return Database.SelectDesignationSummaries(this.Transaction, scriptOrSceneIds, token);

            }, token);
        }

        #endregion
        #region FindSegmentSummaries

        /// <summary>
        /// Returns segment summaries for the given ids. FindMediaSummary uses them both for the
        /// segment list and for its duration fallback.
        /// </summary>
        public Task<IReadOnlyArray<ISegmentSummary>> FindSegmentSummaries(IReadOnlyArray<DatabaseId> keys, CancellationToken token = default)
        {
            return this.Run(t =>
            {
                return Database.SelectSegmentSummaries(this.Transaction, keys, token);

            }, token);
        }

        #endregion
        #region FindDuration

        /// <summary>
        /// Returns the total duration stored for the given ids, which is TimeSpan.Zero when none is
        /// stored.
        /// </summary>
        public Task<TimeSpan> FindDuration(IReadOnlyArray<DatabaseId> keys, CancellationToken token = default)
        {
            return this.Run(t =>
            {
                return Database.SelectDuration(this.Transaction, keys, token);

            }, token);
        }

        #endregion
        #region FindOwnedAttachmentDatabaseIdsByScene

        /// <summary>
        /// Returns the ids of descendants owned by the given scripts or scenes. FindMediaSummary
        /// narrows these to links.
        /// </summary>
        public Task<IReadOnlyArray<DatabaseId>> FindOwnedAttachmentDatabaseIdsByScene(IReadOnlyArray<DatabaseId> scriptOrSceneIds, CancellationToken token = default)
        {
            return this.Run(t =>
            {
                return Database.SelectDepoDescendantIdsByScene(this.Transaction, scriptOrSceneIds, token);

            }, token);
        }

        #endregion
        #region FindTreatmentPrimaryKeysBySharedTreatmentAncestor

        /// <summary>
        /// Collects annotation ids that share an L1 ancestor with the given ancestors. Document
        /// ancestors are queried directly. A page is queried through its parent document only when
        /// that document is not already among the ancestors, and its results are then narrowed to
        /// annotations under that page.
        /// </summary>
        public async Task<IReadOnlyArray<DatabaseId>> FindTreatmentPrimaryKeysBySharedTreatmentAncestor(IReadOnlyArray<DatabaseId> ancestorIds, CancellationToken token = default)
        {
            var results = new List<DatabaseId>();

            // Save time - predominant path for transcript notes used in legal depo apps
            var docKeys = ancestorIds.Where(k => k.IsMedia(MediaType.Document)).ToReadOnly();
            // The document keys are sorted so that BinarySearch can be used below. A negative
            // BinarySearch result means the page's parent document was not queried already.
            var docPrimaryKeys = docKeys.Select(p => p.PrimaryKey).ToList();
            docPrimaryKeys.Sort();

            if (docKeys.Count > 0)
            {
                var docResults = await this.Run(t =>
                {
                    return Database.SelectAnnotationRecordIdsBySharedL1Id(this.Transaction, docKeys, token);

                }, token);

                results.AddRange(docResults);
            }

            // Now find the annotations attached to synced pages
            var pageKeys = ancestorIds.Where(k => k.IsMedia(MediaType.Page) && docPrimaryKeys.BinarySearch(k.Parent.PrimaryKey) < 0)
                .ToReadOnly();

            if (pageKeys.Count > 0)
            {
                var pagePrimaryKeys = pageKeys.Select(p => p.PrimaryKey).ToList();

                // Each parent document is queried once, however many of its pages were passed.
                var parentKeys = pageKeys.Select(k => k.Parent)
                    .Distinct()
                    .ToReadOnly();

                var parentResults = await this.Run(t =>
                {
                   return Database.SelectAnnotationRecordIdsBySharedL1Id(this.Transaction, parentKeys, token);

                }, token);

                // Sorted before BinarySearch. For example, pages 11 and 12 of document 7 query
                // document 7 once and keep only the results whose parent key is 11 or 12.
                pagePrimaryKeys.Sort();
                var pageResults = parentResults
                    .Where(t => pagePrimaryKeys.BinarySearch(t.Parent.PrimaryKey) >= 0)
                    .ToReadOnly();

                results.AddRange(pageResults);
            }

            return results.AsReadOnlyArray();
        }
        #endregion
        #region FindAttachmentDatabaseIds

        public Task<IReadOnlyArray<MediaDatabaseKey>> FindAttachmentDatabaseIds(IReadOnlyArray<DatabaseId> ids, CancellationToken token = default)
        {
            return this.Run(t =>
            {
                return Database.SelectAttachmentIds(this.Transaction, ids, token);

            }, token);
        }

        #endregion
        #region FindDescendantDatabaseIds

        /// <summary>
        /// Skips empty ids, groups the rest by the source for their record type and runs one
        /// descendant query per source, all in a single run operation. The results come back
        /// grouped by source.
        /// </summary>
        public Task<IReadOnlyArray<DatabaseId>> FindDescendantDatabaseIds(IReadOnlyArray<DatabaseId> ancestorIds, CancellationToken token = default)
        {
            return this.Run(t =>
            {
                var sources = ancestorIds.Where(i => !i.IsEmpty)
                    .GroupBy(i => this.GetSource(i.RecordType));

                var results = new List<DatabaseId>();

                foreach (var group in sources)
                {
                    var primaryKeys = group.Select(i => i.PrimaryKey)
                        .ToReadOnly();

                    var source = group.Key;

                    var childIds = Database.SelectDescendantIds(this.Transaction, source, primaryKeys, token);
                    results.AddRange(childIds);
                }

                return results.AsReadOnlyArray();

            }, token);
        }

        #endregion
        #region LoadDescendants

        /// <summary>
        /// Loads children for all the records with one LoadChildren call, then recurses into each
        /// record's parent-type children. When asked, it also descends into a record's attachment
        /// if that attachment is a parent record. Cancellation is checked before each record's
        /// subtree.
        /// </summary>
        public async Task LoadDescendants(IReadOnlyList<IParentRecord> records, bool includeAttachmentDescendants, CancellationToken token = default)
        {
            if (records.Count == 0) return;

            token.ThrowIfCancellationRequested();

            await this.LoadChildren(records, token);

            foreach (var r in records)
            {
                token.ThrowIfCancellationRequested();

                var children = r.Children.ReadOnly.ToReadOnlyWhereOfType<IParentRecord>();
                await this.LoadDescendants(children, includeAttachmentDescendants, token);

                if (includeAttachmentDescendants)
                {
                    // ReferenceEquals stops a record that is its own attachment from recursing
                    // into itself forever.
                    if (r is IRecordWithAttachment attachmentContainer && attachmentContainer.Attachment is IParentRecord attachment && ReferenceEquals(r, attachment) == false)
                    {
                        await this.LoadDescendants(attachment.AsReadOnlyArrayOf<IParentRecord>(), true, token);
                    }
                }
            }
        }
        #endregion
        #region LoadAssociatedRecords
        /// <summary>
        /// Drops phantom records, then fills what the rest lack: required attachments, limits,
        /// shared annotations and transcripts. A record can belong to several of these lists.
        /// Records loaded along the way are gathered in additional and hydrated by a recursive
        /// call, which stops when a pass loads nothing new.
        /// </summary>
        public async Task LoadAssociatedRecords(IReadOnlyList<IRecord> records)
        {
            records = records.Where(r => r.IsPhantom == false).ToReadOnly();
            if (records.Count == 0) return;

            var additional = new List<IRecord>();

            List<IRecordWithAttachment>? recordWithAttachments = null;
            List<IHasTranscript>? hasTranscripts = null;
            List<IHasLimit>? hasLimits = null;
            List<IAnnotationRecord>? treatments = null;

            // Get list of record-with-attachments that are missing attachments
            // Get list of records that have a limit attachment reference
            foreach (var record in records)
            {
                if (record is IRecordWithAttachment attachment)
                {
                    recordWithAttachments ??= [];
                    recordWithAttachments.Add(attachment);
                }

                if (record is IHasTranscript transcription)
                {
                    hasTranscripts ??= [];
                    hasTranscripts.Add(transcription);
                }

                if (record is IHasLimit hasLimit)
                {
                    hasLimits ??= [];
                    hasLimits.Add(hasLimit);
                }

                if (record is IAnnotationRecord at)
                {
                    treatments ??= [];
                    treatments.Add(at);
                }
            }

            // Attachments are filled first so that attachment media carrying a limit can join the
            // limit pass below.
            if (recordWithAttachments is not null && recordWithAttachments.Count > 0)
            {
                // Only attachments that are required and still unset are fetched. Records that
                // already hold one are left alone.
                var toFill = recordWithAttachments.Where(a => a.IsAttachmentRequired && a.Attachment == null)
                    .ToReadOnly();

                await this.FillAttachments(toFill);

                var attachmentMedias = toFill.Select(a => a.Attachment)
                    .WhereNotNull()
                    .ToReadOnly();

                additional.AddRange(attachmentMedias);

                var foundHasLimits = attachmentMedias.OfType<IHasLimit>();
                if (foundHasLimits.Any())
                {
                    hasLimits ??= [];
                    hasLimits.AddRange(foundHasLimits);
                }
            }

            if (hasLimits is not null && hasLimits.Count > 0)
            {
                // Distinct removes a holder that was both in the input and found again as an
                // attachment.
                var toFill = hasLimits.Where(a => a.Limit == null)
                    .Distinct()
                    .ToReadOnly();

                await this.FillLimits(toFill);

                var limits = toFill.Select(a => a.Limit)
                    .WhereNotNull()
                    .ToReadOnly();

                additional.AddRange(limits);
            }

            if (treatments is not null && treatments.Count > 0)
            {
                // An annotation needs filling when it lists more shared ids than SharedAnnotations
                // holds beyond itself. With two shared ids and only itself present, 2 > 0 and it
                // is filled. Once it holds itself plus both, 2 > 2 is false.
                var toFill = treatments.Where(a => a.GetSharedL3Ids().Count() > a.SharedAnnotations.Count - 1)
                    .ToReadOnly();

                await this.FillAnnotations(toFill);

                // Shared annotations that are already in the input are not queued again for
                // hydration, and neither are nulls.
                var annotations = toFill.SelectMany(a => a.SharedAnnotations)
                    .Where(a => !records.ContainsEquivalent(a))
                    .WhereNotNull()
                    .ToReadOnly();

                additional.AddRange(annotations);
            }

            if (hasTranscripts is not null && hasTranscripts.Count > 0)
            {
                // Only holders without a transcript are sent to FillTranscripts. The transcripts
                // it sets are then queued for the next hydration pass.
                var toFill = hasTranscripts.Where(a => a.Transcript == null)
                    .ToReadOnly();

                await this.FillTranscripts(toFill);

                var annotations = toFill.Select(a => a.Transcript)
                    .WhereNotNull()
                    .ToReadOnly();

                additional.AddRange(annotations);
            }

            // The recursive call repeats the classification for the newly loaded records, such as
            // limits on attachments or the attachments of shared annotations.
            if (additional is not null && additional.Count > 0)
            {
                // Further hydration...
                await this.LoadAssociatedRecords(additional.AsReadOnlyArray());
            }
        }
        #endregion
        #region LoadChildren

        /// <summary>
        /// Loads and attaches children for the given non-phantom parents. Parents are grouped by
        /// child source and each group is loaded in one ordered query. The children are matched to
        /// parents in a single merge pass, hydrated, pruned of children whose required attachment
        /// is absent, and then written to each parent whose children differ.
        /// </summary>
        public async Task LoadChildren(IReadOnlyList<IParentRecord> records, CancellationToken token = default)
        {
            if (records.Count == 0) return;

            // Duplicates are removed so that the same parent is never added twice to
            // childrenByParent, which would throw.
            records = records.Where(r => r.IsPhantom == false)
                .Distinct()
                .ToReadOnly();

            if (records.Count == 0) return;

            token.ThrowIfCancellationRequested();

            var childrenByParent = new Dictionary<IParentRecord, List<IChildRecord>>();

            // Find the children of media that have them
            // Group by source to avoid performing a select with a larger set of records for each different type of child
            var groups = records.Where(r => r.HasChildren && !r.IsPhantom)
                .GroupBy(r => this.GetChildSource(r));

            foreach (var group in groups)
            {
                var source = group.Key;
                // Parents are ordered by primary key to match the children's parent-key order,
                // which the merge loop below depends on.
                var parents = group.OrderBy(r => r.PrimaryKey)
                    .ToReadOnly();

                var parentKeys = parents.SelectDistinctToArray(r => r.PrimaryKey);

                // The Notebooks child source uses only the parent-key filter. Other sources also
                // apply their default filter.
                var childFilter = source == Sources.Notebooks ? null : source.GetDefaultFilter();
                var filter = new ParentKeyInFilter(source, parentKeys);
                var selectRange = new RecordRange
                {
                    Filter = childFilter == null ? filter : new RecordFilterList(filter, childFilter),
                    Order = RecordOrder.ByParentKey(source)
                };

                // Selected with hydration, parent filling and callbacks all turned off. Parents
                // are set by the merge below, and hydration happens once for all children further
                // down.
                var selected = await this.SelectInternal<IChildRecord>(source, selectRange, true, true, true);
                if (selected.Count == 0) continue;

                // Merge walk over two ascending sequences. With parents [3, 7] and child parent
                // keys [3, 3, 7], p stays at 0 while two children are collected, i-- undoes the
                // extra step, then p moves to 1 and collects the third child. A child key that
                // matches no remaining parent runs p to the end, and any later children are
                // skipped.
                int p = 0;
                for (int i = 0; i < selected.Count; i++)
                {
                    while (p < parents.Count && selected[i].ParentPrimaryKey != parents[p].PrimaryKey)
                    {
                        p++;
                    }

                    if (p < parents.Count)
                    {
                        var parent = parents[p];
                        // The list is sized from the parent's stored ChildCount.
                        var children = new List<IChildRecord>(parent.ChildCount);

                        for (; i < selected.Count && selected[i].ParentPrimaryKey == parent.PrimaryKey; i++)
                        {
                            children.Add(selected[i]);
                        }
                        i--;   // adjust for loop increment

                        // Children arrive in parent-key order and are re-sorted by display order
                        // within each parent.
                        children.Sort(RecordComparison.CompareDisplayOrderAscending);
                        childrenByParent.Add(parent, children);

                        // Fill parent property
                        foreach (var child in children)
                        {
                            child.Parent = parent;
                        }
                    }
                }
            }

            token.ThrowIfCancellationRequested();

            var allChildren = childrenByParent.SelectMany(i => i.Value)
                .ToReadOnly();

            // Hydrating all children in one call lets attachments, limits and transcripts be
            // fetched in batches instead of once per parent.
            await this.LoadAssociatedRecords(allChildren);

            // Might have have added some attachments that are deleted so
            // might need to remove the parent
            var missingReferences = allChildren.OfType<IRecordWithAttachment>()
                .Where(r => r.IsAttachmentRequired && r.Attachment == null)
                .ToReadOnly<IChildRecord>();

            // A child whose required attachment could not be loaded is taken out of its parent's
            // list, and its Parent link is cleared.
            foreach (var child in missingReferences)
            {
                if (child.Parent != null && childrenByParent.TryGetValue(child.Parent, out var list))
                {
                    list.Remove(child);
                    child.Parent = null;
                }
            }

            // Now that attachments and transcripts are filled, we can see if we have changed anything
            foreach (var kvp in childrenByParent)
            {
                var parent = kvp.Key;

                var original = kvp.Value.AsReadOnlyArray();
                var updated = parent.Children.OfType<IChildRecord>().ToReadOnly();

                // The loaded list is compared with what the parent currently holds, and the parent
                // is updated only when they differ.
                var changed = !original.IsSequenceEquivalent(updated);
                if (changed)
                {
                    // removed holds the loaded children that the parent did not already contain.
                    // They are registered against the parent's child source once the parent's
                    // items are replaced.
                    var removed = original.Except(updated, RecordEqualityComparer.Default).ToReadOnly();

                    parent.Children.SetItems(original, token);

                    // Just in case non-default comparer was used
                    foreach (var child in updated)
                    {
                        // Parent is set again on the children the parent held before the
                        // replacement.
                        child.Parent = parent;
                    }

                    await this.OnRecordsSelected(this.GetChildSource(parent, out _), removed);
                }
            }
        }

        #endregion
        #region SelectChildren

        /// <summary>
        /// Calls the full overload with ExecutionStatus.None, so there is no progress reporting and
        /// no caller cancellation.
        /// </summary>
        public Task<IReadOnlyArray<IChildRecord>> SelectChildren(IParentRecord parent, IRecordRange? range = null)
        {
            return this.SelectChildren(parent, range, ExecutionStatus.None);
        }
        /// <summary>
        /// Selects one parent's children, restricted to the parent's child filter and to any filter
        /// the caller gives. Records are hydrated and their parents filled, the given parent is set
        /// on each child, and the callback runs once here instead of inside SelectInternal. Phantom
        /// parents and parents without children return an empty array without a query.
        /// </summary>
        public async Task<IReadOnlyArray<IChildRecord>> SelectChildren(IParentRecord parent, IRecordRange? range, IExecutionStatus status)
        {
            if (parent is null || parent.IsPhantom || !parent.HasChildren)
            {
                return ReadOnlyArray<IChildRecord>.Empty;
            }

            // Ensure MediaRecords don't accidentally return a child of a different type from other media
            var source = this.GetChildSource(parent, out var childFilter);
            var filter = new RecordFilterList(RecordFilterCombineMethod.And)
            {
                childFilter
            };

            if (range?.Filter is not null)
            {
                filter.Add(range.Filter);
            }

            // The caller's range is cloned before its filter is replaced, so the range passed in
            // stays unchanged.
            var selectRange = range?.Clone(true) ?? new RecordRange();
            selectRange.Filter = filter;

            var children = await this.SelectInternal<IChildRecord>(source, selectRange, false, false, true, status);

            foreach (var child in children)
            {
                // Overwrites any Parent that FillParents set inside SelectInternal with the
                // instance the caller passed.
                child.Parent = parent;
            }

            await this.OnRecordsSelected(source, children);
            return children;
        }

        #endregion
        #region Select

        /// <summary>
        /// Reads the Id field of every L1 record, keyed by primary key. The range is null, so the
        /// source's full contents are read.
        /// </summary>
        public Task<Dictionary<int, string>> SelectRootMediaIdsByPrimaryKey(CancellationToken token = default)
        {
            return this.SelectFieldByPrimaryKeyInternal<string>(this.Sources.L1Media, "Id", null);
        }
        /// <summary>
        /// Maps Bates numbers to primary keys in batches of 1000. One filter and one range are
        /// reused, and the filter's values are cleared before each batch. Dictionary.Add throws if
        /// the same primary key comes back from two batches.
        /// </summary>
        public async Task<Dictionary<int, string>> SelectBatesNumbersByPrimaryKey(IReadOnlyArray<string> batesNumbers, CancellationToken token = default)
        {
            var results = new Dictionary<int, string>();
            var filter = new BatesNumberInFilter();

            var range = new RecordRange(filter);
            var field = nameof(IL2Media.BatesNumber);

            foreach (var batch in batesNumbers.Batch(1000))
            {
                filter.Values.Clear();
                filter.Values.AddRange(batch);

                var selected = await this.SelectFieldByPrimaryKeyInternal<string>(this.Sources.L2Media, field, range);
                foreach (var kvp in selected)
                {
                    results.Add(kvp.Key, kvp.Value);
                }
            }

            return results;
        }

        /// <summary>
        /// Reads the primary key field keyed by itself and returns the keys, which avoids loading
        /// whole records.
        /// </summary>
        public async Task<IReadOnlyArray<int>> SelectPrimaryKeys<TRecord>(IRecordRange? range = null) where TRecord : class, IRecord
        {
            var source = this.GetSource<TRecord>();
            return (await this.SelectFieldByPrimaryKeyInternal<int>(source, source.FieldInfo.PrimaryKeyField.Name, range))
                .Keys
                .ToReadOnly();
        }

        /// <summary>
        /// Resolves the source for TRecord and selects through it with full hydration and change
        /// registration.
        /// </summary>
        public Task<IReadOnlyArray<TRecord>> Select<TRecord>(IRecordRange? range = null) where TRecord : class, IRecord
        {
            var source = this.GetSource<TRecord>();
            Guard.IsNotNull(source, nameof(source));

            return this.Select(source, range);
        }
        public async Task<IReadOnlyArray<TRecord>> Select<TRecord>(IRecordRange range, IExecutionStatus status) where TRecord : class, IRecord
        {
            var source = this.GetSource<TRecord>();
            Guard.IsNotNull(source, nameof(source));

            // The untyped select results are converted to TRecord.
            return (await this.Select((IRecordSource)source, range, status)).ToReadOnly<TRecord>();
        }

        /// <summary>
        /// Appends to the caller's list and leaves its existing items in place.
        /// </summary>
        public async Task Select<TRecord>(RecordList<TRecord> results, IRecordRange? range = null) where TRecord : class, IRecord
        {
            results.AddRange(await this.Select<TRecord>(range));
        }

        /// <summary>
        /// The Select overloads all pass false for every flag, so records are hydrated, parents are
        /// filled, incomplete records are dropped and the callback runs.
        /// </summary>
        public Task<IReadOnlyArray<TRecord>> Select<TRecord>(IRecordSource<TRecord> source, IRecordRange? range = null) where TRecord : class, IRecord
        {
            return this.SelectInternal(source, range, false, false, false);
        }

        public Task<IReadOnlyArray<IRecord>> Select(IRecordSource source, IRecordRange? range = null)
        {
            return this.SelectInternal<IRecord>(source, range, false, false, false);
        }

        public Task<IReadOnlyArray<IRecord>> Select(IRecordSource source, IRecordRange? range, IExecutionStatus status)
        {
            return this.SelectInternal<IRecord>(source, range, false, false, false, status);
        }

        /// <summary>
        /// Streams records one at a time with hydration and parent filling. Unlike the
        /// list-returning Select, records are yielded without OnRecordsSelected being called.
        /// </summary>
        public async IAsyncEnumerable<IRecord> SelectAsync(IRecordSource source, IRecordRange? range, IExecutionStatus status)
        {
            await using var enumerator = this.SelectInternalAsync<IRecord>(source, range, false, false, status)
                .GetAsyncEnumerator();

            while (await enumerator.MoveNextAsync())
            {
                yield return enumerator.Current;
            }
        }
        /// <summary>
        /// Returns a map from parent key to child count, using the run operation's own cancellation
        /// token.
        /// </summary>
        protected Task<Dictionary<int, int>> CountInternal(IChildSource source, int[] parentKeys)
        {
            return this.Run(t => {

                return Database.SelectCountByParentKey(this.Transaction, source, parentKeys, t.CancellationToken);
            });
        }

        /// <summary>
        /// Counts with the given filter, or with the source's default filter when none is given.
        /// </summary>
        protected Task<int> CountInternal(IRecordSource source, IRecordFilter? filter)
        {
            return this.Run(t => {

                return Database.Count(this.Transaction, source, filter ?? source.GetDefaultFilter(), t.CancellationToken);
            });
        }

        /// <summary>
        /// These two overloads add ExecutionStatus.None and defer to the full SelectInternal.
        /// </summary>
        protected Task<IReadOnlyArray<TRecord>> SelectInternal<TRecord>(
            IRecordSource<TRecord> source, IRecordRange? range,
            bool doNotLoadAssociated, bool doNotSetParents, bool doNotInvokeCallback) where TRecord : class, IRecord
        {
            return this.SelectInternal<TRecord>(source, range, doNotLoadAssociated, doNotSetParents, doNotInvokeCallback, ExecutionStatus.None);
        }

        protected Task<IReadOnlyArray<TRecord>> SelectInternal<TRecord>(
            IRecordSource source, IRecordRange? range,
            bool doNotLoadAssociated, bool doNotSetParents, bool doNotInvokeCallback) where TRecord : class, IRecord
        {
            return this.SelectInternal<TRecord>(source, range, doNotLoadAssociated, doNotSetParents, doNotInvokeCallback, ExecutionStatus.None);
        }

        /// <summary>
        /// Core select. It clones the range and fills in the default filter and order, caps
        /// MaxCount for primary-key lookups and queries the database. It then drops records that
        /// cannot be completed, fills parents, hydrates associated records and sorts in memory.
        /// Finally it trims to the requested maximum and registers the records.
        /// </summary>
        protected async Task<IReadOnlyArray<TRecord>> SelectInternal<TRecord>(
            IRecordSource source, IRecordRange? range,
            bool doNotLoadAssociated, bool doNotSetParents, bool doNotInvokeCallback,
            IExecutionStatus? status)
            where TRecord : class, IRecord
        {
            // A MaxCount of zero returns nothing without a query. A null range compares as null,
            // not zero, so it goes on to select.
            if (range?.MaxCount == 0) return ReadOnlyArray<TRecord>.Empty;

            // Cloning keeps the defaults and the MaxCount cap below from altering the caller's
            // range.
            var selectRange = range?.Clone(false) ?? new RecordRange();

            selectRange.Filter ??= source.GetDefaultFilter();
            selectRange.Order ??= source.GetDefaultOrder();

            var maxCount = range?.MaxCount ?? int.MaxValue;
            var setMaxCount = range?.HasMaxCount ?? false;

            if (selectRange.Skip == 0)
            {
                // Caps MaxCount when the filter names its keys. For example, an IN filter with
                // values [4, 0, 9] keeps the positive keys [4, 9], so MaxCount becomes 2 unless
                // the caller had set it lower. The cap is applied only when Skip is zero.
                IReadOnlyArray<int> keys = selectRange.Filter switch
                {
                    PrimaryKeyInFilter f => f.Values.Where(v => v > 0).ToReadOnly(),

                    PrimaryKeyFilter f => f.Value.AsReadOnlyArrayOf<int>(),

                    _ => ReadOnlyArray<int>.Empty
                };

                if (keys.Count > 0 && (!setMaxCount || selectRange.MaxCount > keys.Count))
                {
                    selectRange.MaxCount = keys.Count;
                }
            }

            var selected = await this.Run(t =>
            {
                // A caller status is wrapped with the run operation's token so that it reports
                // progress while still observing the run's cancellation.
                if (status != ExecutionStatus.None)
                {
                    t = new ExecutionStatus(status, t.CancellationToken);
                }

                return Database.Select(this.Transaction, source, selectRange, t);

            }, status.CancellationToken);

            // Notebooks that require an attachment and have ParentId 0 are removed from the
            // results.
            var secondPass = selected.Where(r => r is Notebook notebook && notebook.IsAttachmentRequired && notebook.ParentId == 0)
                .ToReadOnly();

            if (secondPass.Count > 0)
            {
                selected = selected.Except(secondPass)
                    .ToReadOnly();
            }

            // For child sources, parents are filled, and child media still without a parent
            // afterwards are removed from the results.
            if (!doNotSetParents && source is IChildSource childSource)
            {
                await this.FillParents(childSource, selected.OfType<IChildRecord>().ToReadOnly(), status.CancellationToken);

                secondPass = selected.OfType<IChildMediaRecord>()
                    .Where(r => !r.HasParent)
                    .ToReadOnly();

                selected = selected.Except(secondPass).ToReadOnly();
            }

            if (!doNotLoadAssociated)
            {
                status.ThrowIfCancellationRequested();

                // After hydration, records whose required attachment is still null are removed, so
                // callers never receive such incomplete records.
                await this.LoadAssociatedRecords(selected);

                secondPass = selected.OfType<IRecordWithAttachment>()
                    .Where(r => r.IsAttachmentRequired && r.Attachment == null)
                    .ToReadOnly();

                selected = selected.Except(secondPass).ToReadOnly();
            }

            var results = new List<TRecord>();
            results.AddRange(selected.ToReadOnly<TRecord>());

            // Sorted in memory by the range's order, because parent filling and hydration may have
            // run other queries in between.
            results.Sort(selectRange.Order.Comparison);

            // Remove extras beyond the requested maximum
            if (setMaxCount && (results.Count > maxCount))
            {
                results.RemoveRange(maxCount, results.Count - maxCount);
            }

            var arr = results.AsReadOnlyArray();
            // The callback is skipped when the caller registers the records itself, as
            // LoadChildren and SelectChildren do.
            if (!doNotInvokeCallback)
            {
                await this.OnRecordsSelected(source, arr);
            }

            return arr;
        }
        #endregion
        #region SelectInternalAsync

        /// <summary>
        /// These two overloads add ExecutionStatus.None and defer to the full SelectInternalAsync.
        /// </summary>
        protected IAsyncEnumerable<TRecord> SelectInternalAsync<TRecord>(
            IRecordSource<TRecord> source, IRecordRange? range,
            bool doNotLoadAssociated = false, bool doNotSetParents = false) where TRecord : class, IRecord
        {
            return this.SelectInternalAsync<TRecord>(source, range, doNotLoadAssociated, doNotSetParents, ExecutionStatus.None);
        }

        protected IAsyncEnumerable<TRecord> SelectInternalAsync<TRecord>(
            IRecordSource source, IRecordRange? range,
            bool doNotLoadAssociated = false, bool doNotSetParents = false) where TRecord : class, IRecord
        {
            return this.SelectInternalAsync<TRecord>(source, range, doNotLoadAssociated, doNotSetParents, ExecutionStatus.None);
        }

        /// <summary>
        /// Streaming form of SelectInternal with the same range preparation and MaxCount cap. Each
        /// record is given parent filling and hydration as it arrives and is yielded if it is a
        /// TRecord. There is no in-memory sort, trim or callback.
        /// </summary>
        protected async IAsyncEnumerable<TRecord> SelectInternalAsync<TRecord>(
            IRecordSource source, IRecordRange? range,
            bool doNotLoadAssociated, bool doNotSetParents, IExecutionStatus? status)
            where TRecord : class, IRecord
        {
            if (range?.MaxCount == 0) yield break;

            var selectRange = range?.Clone(false) ?? new RecordRange();

            selectRange.Filter ??= source.GetDefaultFilter();
            selectRange.Order ??= source.GetDefaultOrder();

            var setMaxCount = range?.HasMaxCount ?? false;

            IReadOnlyArray<TRecord> secondPassAdditional = ReadOnlyArray<TRecord>.Empty;

            if (selectRange.Skip == 0)
            {
                IReadOnlyArray<int> keys = selectRange.Filter switch
                {
                    PrimaryKeyInFilter f => f.Values.Where(v => v > 0).ToReadOnly(),

                    PrimaryKeyFilter f => f.Value.AsReadOnlyArrayOf<int>(),

                    _ => ReadOnlyArray<int>.Empty
                };

                if (keys.Count > 0 && (!setMaxCount || selectRange.MaxCount > keys.Count))
                {
                    selectRange.MaxCount = keys.Count;
                }
            }

            var records = await this.Run(t =>
            {
                if (status != ExecutionStatus.None)
                {
                    t = new ExecutionStatus(status, t.CancellationToken);
                }

                return Database.SelectAsync(this.Transaction, source, selectRange, t);

            }, status.CancellationToken);

            await using var enumerator = records.GetAsyncEnumerator();

            while (await enumerator.MoveNextAsync())
            {
                var item = enumerator.Current;
                // Each record is wrapped as a one-item batch so that it can use the batch
                // hydration methods.
                var batch = item.AsReadOnlyArrayOf<IRecord>();

                if (!doNotSetParents && source is IChildSource childSource)
                {
                    await this.FillParents(childSource, batch.ToReadOnly<IChildRecord>(), status.CancellationToken);

                    var secondPass = batch.OfType<IChildMediaRecord>()
                        .Where(r => !r.HasParent)
                        .ToReadOnly<TRecord>();

                    secondPassAdditional = secondPassAdditional.Concat([secondPass]);
                }

                if (!doNotLoadAssociated)
                {
                    status.ThrowIfCancellationRequested();

                    await this.LoadAssociatedRecords(batch);

                    var secondPass = batch.OfType<IRecordWithAttachment>()
                        .Where(r => r.IsAttachmentRequired && r.Attachment == null)
                        .ToReadOnly<TRecord>();

                    secondPassAdditional = secondPassAdditional.Concat([secondPass]);

                }

                // The record is yielded whether or not its parent or attachment was found.
                if (item is TRecord record)
                {
                    yield return record;
                }
            }
        }
        #endregion
        #region SelectFieldByPrimaryKeyInternal

        /// <summary>
        /// Reads one named field, keyed by primary key, for the rows in range, or for all rows when
        /// the range is null.
        /// </summary>
        protected Task<Dictionary<int, TValue>> SelectFieldByPrimaryKeyInternal<TValue>(IRecordSource source, string fieldName, IRecordRange? range)
        {
            return this.Run(t =>
            {
                return Database.SelectFieldByPrimaryKey<TValue>(this.Transaction, source, fieldName, range, t.CancellationToken);

            });
        }
        #endregion
        #region FillAnnotations

        /// <summary>
        /// Completes SharedAnnotations for the given annotations. Shared Treatment and Clip records
        /// not already in the input are loaded without hydration, each annotation's list is rebuilt
        /// as itself followed by the shared records found, and the combined list is returned.
        /// </summary>
        private async Task<RecordList<IAnnotationRecord>> FillAnnotations(IReadOnlyArray<IAnnotationRecord> records)
        {
            if (records.Count == 0) return [];

            // Duplicates are removed so that each annotation's shared list is built only once.
            records = records.SelectDistinctToArray(r => r)
                .AsReadOnlyArray();

            var all = new RecordList<IAnnotationRecord>();
            all.AddRange(records);

            var existingL3Ids = records.SelectToReadOnly(k => k.AutoId);

            // Only shared ids missing from the input are queried, and each is queried once.
            var otherRange = new RecordRange(new PrimaryKeyInFilter(records.SelectMany(t => t.GetSharedL3Ids<Treatment>())
                .Except(existingL3Ids)
                .Distinct()
                .ToArray()));

            // Loaded without hydration, so loading one annotation's shared records does not
            // recurse here. LoadAssociatedRecords hydrates them in its next pass.
            var otherTreatments = await this.SelectInternal(this.Sources.Treatments, otherRange,
                doNotLoadAssociated: true, doNotSetParents: false, doNotInvokeCallback: false);

            var clipRange = new RecordRange(new PrimaryKeyInFilter(records.SelectMany(t => t.GetSharedL3Ids<Clip>())
                .Except(existingL3Ids)
                .Distinct()
                .ToArray()));

            var clips = await this.SelectInternal(this.Sources.Clips, clipRange,
                doNotLoadAssociated: true, doNotSetParents: false, doNotInvokeCallback: false);

            var updated = otherTreatments.ToReadOnly<IAnnotationRecord>()
                .Concat([clips]);

            foreach (var annotation in updated)
            {
                var sharedL3Ids = annotation.GetSharedL3Ids();
                // A newly loaded annotation is linked only to input annotations, not to other
                // newly loaded ones.
                var shared = records.Where(i => sharedL3Ids.Contains(i.AutoId));
                annotation.SharedAnnotations.SetItems(shared.Prepend(annotation).ToReadOnly());
            }

            all.AddRange(updated);

            foreach (var a in records)
            {
                var sharedItems = new List<IAnnotationRecord>() { a };

                // Shared ids with no matching loaded record are skipped, and the list follows
                // GetSharedL3Ids order after the annotation itself.
                foreach (var primaryKey in a.GetSharedL3Ids())
                {
                    var found = all.FindByPrimaryKey(primaryKey);
                    if (found is not null)
                    {
                        sharedItems.Add(found);
                    }
                }

                a.SharedAnnotations.SetItems(sharedItems.AsReadOnlyArray());
            }

            all.InsertRange(0, records);
            return all;
        }
        #endregion
        #region FillAttachments
        /// <summary>
        /// Fills the Attachment of records from their attachment id path. Notebooks without one
        /// fall back to parsing their Name. Each path position is queried at its own media level. A
        /// record is filled only when a selected media's DatabaseId string equals its dot-joined
        /// path.
        /// </summary>
        private async Task<RecordList<IMediaRecord>> FillAttachments(IReadOnlyArray<IRecordWithAttachment> records)
        {
            if (records.Count == 0) return [];

            PrimaryKeyInFilter? l1Filters = null;
            PrimaryKeyInFilter? l2Filters = null;
            PrimaryKeyInFilter? l3Filters = null;
            PrimaryKeyInFilter? l4Filters = null;

            var filledByAttachmentId = new Dictionary<string, List<IRecordWithAttachment>>();

            foreach (var item in records)
            {
                var ids = item.AttachmentDatabaseId.ToArray();

                // Notebooks may refer to a media id string AND/OR a path
                if (ids.Length == 0 && (item is Notebook book))
                {
                    // A notebook whose name does not parse as ids is skipped and keeps a null
                    // attachment.
                    if (!DatabaseId.TryParseIds(book.Name, out ids))
                    {
                        continue;
                    }
                }

                if (ids.Length > 0)
                {
                    // Records with the same path share one entry. For example, path [12, 3] gives
                    // the key "12.3", adds 12 to the L1 filter and adds 3 to the L2 filter.
                    var id = string.Join(".", ids);

                    if (!filledByAttachmentId.TryGetValue(id, out var list))
                    {
                        list = [];
                        filledByAttachmentId.Add(id, list);
                    }

                    list.Add(item);

                    // Every position of a path goes to its level's filter, so ancestors of the
                    // target are selected too. Only the media whose full DatabaseId string matches
                    // is assigned.
                    if (ids.Length > 0)
                    {
                        l1Filters ??= new PrimaryKeyInFilter(0);
                        l1Filters.Values.Add(ids[0]);
                    }

                    if (ids.Length > 1)
                    {
                        l2Filters ??= new PrimaryKeyInFilter();
                        l2Filters.Values.Add(ids[1]);
                    }

                    if (ids.Length > 2)
                    {
                        l3Filters ??= new PrimaryKeyInFilter();
                        l3Filters.Values.Add(ids[2]);
                    }

                    if (ids.Length > 3)
                    {
                        l4Filters ??= new PrimaryKeyInFilter();
                        l4Filters.Values.Add(ids[3]);
                    }
                }
            }

            var mediaRecords = new RecordList<IMediaRecord>();
            // One range is reused, with its filter replaced before each level's select.
            var selectRange = new RecordRange();

            if (l1Filters != null)
            {
                selectRange.Filter = l1Filters;
                // Keys are sorted and then deduplicated, so each key is requested once per level.
                l1Filters.Values.Sort();
                l1Filters.Values.DedupeByEquivalence();

                // These selects use full hydration, so attachments whose own parents or
                // attachments cannot be loaded are dropped and never assigned.
                var selected = await this.Select(this.Sources.L1Media, selectRange);
                mediaRecords.AddRange(selected);
            }

            if (l2Filters != null)
            {
                selectRange.Filter = l2Filters;
                l2Filters.Values.Sort();
                l2Filters.Values.Dedupe();

                var selected = await this.Select(this.Sources.L2Media, selectRange);
                mediaRecords.AddRange(selected);
            }

            if (l3Filters != null)
            {
                selectRange.Filter = l3Filters;
                l3Filters.Values.Sort();
                l3Filters.Values.Dedupe();

                var selected = await this.Select(this.Sources.L3Media, selectRange);
                mediaRecords.AddRange(selected);
            }

            if (l4Filters != null)
            {
                selectRange.Filter = l4Filters;
                l4Filters.Values.Sort();
                l4Filters.Values.Dedupe();

                var selected = await this.Select(this.Sources.L4Media, selectRange);
                mediaRecords.AddRange(selected);
            }

            // Do in-memory join using string match
            foreach (var media in mediaRecords)
            {
                // Join in memory by string. An L2 key of 3 selected under a different root has a
                // different DatabaseId string, so it matches nothing.
                if (filledByAttachmentId.ContainsKey(media.DatabaseId.ToString()))
                {
                    var list = filledByAttachmentId[media.DatabaseId.ToString()];

                    foreach (var attachment in list)
                    {
                        attachment.Attachment = media;
                    }
                }
            }

            return mediaRecords;
        }
        #endregion
        #region FillParents
        /// <summary>
        /// Links parents for notebooks. The parent keys are expanded through a notebook key query
        /// and the positive keys are loaded as one batch. Each child, and each loaded notebook that
        /// has no parent yet, takes its parent from that batch, so any chain of parents present in
        /// the batch is linked.
        /// </summary>
        private async Task FillParents(IReadOnlyArray<Notebook> children, CancellationToken cancellationToken)
        {
            var ids = children.SelectDistinctToArray(c => c.ParentPrimaryKey);
            IRecordSource<Notebook> notebooks = this.Sources.Notebooks;

            var nb = await this.Run(s =>
            {
                return Database.SelectNotebookKeys(this.Transaction, ids.AsReadOnlyArray(), cancellationToken);

            }, cancellationToken);

            var parentKeys = nb.SelectMany(k => k.ToArray())
                .Where(n => n > 0)
                .ToReadOnly();

            var selectRange = new RecordRange();
            selectRange.Filter = new PrimaryKeyInFilter(parentKeys);
            selectRange.Order = RecordOrder.ByPrimaryKey(this.Sources.Notebooks);

            // Loaded without hydration, parent filling or callback. The links are made here, which
            // avoids recursing through this method.
            var queried = await this.SelectInternal(notebooks, selectRange,
                doNotLoadAssociated: true, doNotSetParents: true, doNotInvokeCallback: true);

            var allPossible = queried.ToDictionary(p => p.AutoId);

            foreach (var child in children.Concat(queried))
            {
                // Existing Parent links are kept, and a ParentId of zero or less means the record
                // has no parent.
                if (child.Parent == null && child.ParentId > 0)
                {
                    if (allPossible.TryGetValue(child.ParentId, out var parent))
                    {
                        child.Parent = parent;
                    }
                }
            }
        }

        /// <summary>
        /// Sets Parent on child records from one child source. Notebooks go to the notebook
        /// overload. For media, the parent level is worked out from the children's media types, the
        /// parents are loaded in one ordered query and matched to children in a merge pass.
        /// </summary>
        private async Task FillParents(IChildSource childSource, IReadOnlyArray<IChildRecord> children, CancellationToken cancellationToken)
        {
            if (children.Count == 0) return;

            // Children are ordered by parent key so that they line up with the parents, which are
            // ordered by primary key.
            children = children.OrderBy(r => r.ParentPrimaryKey)
                .ToReadOnly();

            var ids = children.SelectDistinctToArray(c => c.ParentPrimaryKey);
            var parents = ReadOnlyArray<IParentRecord>.Empty;

            if (childSource is NotebookRecordSource)
            {
                await this.FillParents(children.ToReadOnlyWhereOfType<Notebook>(), cancellationToken);
                return;
            }

            // Casting to IMediaRecord requires every non-notebook child to be media.
            var parentMediaTypes = children
                .SelectDistinctToArray(r => ((IMediaRecord)r).MediaType)
                .SelectDistinctToArray(m => m.GetParentMediaType());

            var parentTypes = parentMediaTypes
                .SelectDistinctToArray(m => m.ToType());

            // Sources are tried from L1 to L4 and the first that serves any parent type is used,
            // so one call queries only one parent level.
            var parentSource = new IRecordSource[] { this.Sources.L1Media, this.Sources.L2Media, this.Sources.L3Media, this.Sources.L4Media }
                .FirstOrDefault(s => parentTypes.Any(t => s.IsSourceForAnyType(t)));

            if (parentSource != null)
            {
                var selectRange = new RecordRange
                {
                    Filter = new RecordFilterList(
                        new MediaTypeInFilter(parentMediaTypes),
                        new PrimaryKeyInFilter(ids)
                    ),
                    Order = RecordOrder.ByPrimaryKey(parentSource),
                };

                // Parents are loaded with full parent filling, so selecting them fills their own
                // parents in turn, up the levels.
                parents = await this.SelectInternal<IParentRecord>(parentSource, selectRange,
                    doNotLoadAssociated: false, doNotSetParents: false, doNotInvokeCallback: false);
            }

            if (parents.Count == 0) return;

            // Merge walk. With children keyed [2, 2, 5] and parents [2, 5], the first two children
            // get parent 2 and the third gets parent 5. Every parent loaded here has a matching
            // child, because the parents were selected from the children's keys.
            int p = 0;
            foreach (var parent in parents.Cast<IParentRecord>())
            {
                while (p < children.Count && children[p].ParentPrimaryKey != parent.PrimaryKey) p++;

                while (p < children.Count && children[p].ParentPrimaryKey == parent.PrimaryKey)
                {
                    children[p].Parent = parent;
                    p++;
                }
            }

            await this.LoadAssociatedRecords(parents);

            if (parentSource is IChildSource iChildSource)
            {
                await this.FillParents(iChildSource, parents.ToReadOnly<IChildRecord>(), cancellationToken);
            }
        }

        #endregion
        #region FillLimits
        /// <summary>
        /// Loads Limit records for L2 and L3 holders in one OR query and assigns each limit to
        /// every holder with the matching id. The records that hold the same AutoId are grouped, so
        /// duplicate instances all receive the limit.
        /// </summary>
        private async Task<IReadOnlyArray<Limit>> FillLimits(IReadOnlyArray<IHasLimit> hasLimits)
        {
            if (hasLimits.Count == 0) return ReadOnlyArray<Limit>.Empty;

            // Holders are split into L2 and L3 groups because a limit is matched against a
            // different id for each level.
            var limitOfsByL2Id = hasLimits.OfType<IL2Media>().Cast<IHasLimit>().GroupBy(s => s.AutoId).ToDictionary();
            var limitOfsByL3Id = hasLimits.OfType<IL3Media>().Cast<IHasLimit>().GroupBy(s => s.AutoId).ToDictionary();

            // Use wrapped filter for combining both L2 and L3 filters in same query
            var limitsFilter = new RecordFilterList(RecordFilterCombineMethod.Or);

            var limitL2s = limitOfsByL2Id.Keys.Distinct().OrderBy(i => i).ToList();
            if (limitL2s.Count > 0)
            {
                limitsFilter.Add(new LimitL2Filter(limitL2s));
            }

            var limitL3s = limitOfsByL3Id.Keys.Distinct().OrderBy(i => i).ToList();
            if (limitL3s.Count > 0)
            {
                limitsFilter.Add(new LimitL3Filter(limitL3s));
            }

            var limits = await this.Select(this.Sources.Limits, new RecordRange(limitsFilter));
            foreach (var limit in limits)
            {
                // A limit with no positive L3Id belongs to an L2 holder. For example, L2Id 8 with
                // L3Id 0 goes to the L2 holders with AutoId 8, while L3Id 14 goes to the L3
                // holders with AutoId 14.
                if (limit.L3Id <= 0 && limitOfsByL2Id.TryGetValue(limit.L2Id, out var list1))
                {
                    foreach (var item in list1)
                    {
                        item.Limit = limit;
                    }
                    continue;  // Do next loop as this one used the limit as the L2
                }

                if (limit.L3Id > 0 && limitOfsByL3Id.TryGetValue(limit.L3Id, out var list2))
                {
                    foreach (var item in list2)
                    {
                        item.Limit = limit;
                    }
                }
            }

            return limits;
        }
        #endregion
        #region FillTranscripts
        /// <summary>
        /// Loads transcripts for holders that are L1 media, with hydration, and assigns each
        /// transcript to every holder with the same L1 id. Holders that are not L1 media are left
        /// unchanged.
        /// </summary>
        private async Task<IReadOnlyArray<Transcript>> FillTranscripts(IReadOnlyArray<IHasTranscript> hasTranscripts)
        {
            if (hasTranscripts.Count == 0) return ReadOnlyArray<Transcript>.Empty;

            var transcriptOfsByL1Id = new Dictionary<int, List<IHasTranscript>>();
            var idsFilter = new L1IdInFilter();

            foreach (var item in hasTranscripts)
            {
                if (item is IL1Media doc)
                {
                    // Holders are grouped by AutoId, so each id is requested once and every
                    // in-memory instance of the same record receives the transcript.
                    if (!transcriptOfsByL1Id.TryGetValue(doc.AutoId, out var holders))
                    {
                        transcriptOfsByL1Id.Add(doc.AutoId, holders = new List<IHasTranscript>());
                        idsFilter.Values.Add(doc.AutoId);
                    }
                    holders.Add(item);
                }
            }

            var transcripts = await this.SelectInternal(
                this.Sources.Transcripts,
                new RecordRange(idsFilter),
                doNotLoadAssociated: false,
                doNotSetParents: false,
                doNotInvokeCallback: false);

            foreach (var trans in transcripts)
            {
                // The indexer finds every L1Id, because the transcripts were requested with
                // exactly these ids.
                foreach (var item in transcriptOfsByL1Id[trans.L1Id])
                {
                    item.Transcript = trans;
                }
            }

            return transcripts;
        }
        #endregion
        #region GetChildCounts

        /// <summary>
        /// Reads the integer Children field of each parent row, keyed by primary key. The guard
        /// requires the source to have that field, and an empty key array returns an empty map
        /// without a query.
        /// </summary>
        private async Task<IDictionary<int, int>> GetChildCounts(IRecordSource parentSource, int[] parentKeys, CancellationToken token)
        {
            Guard.IsTrue(parentSource.FieldInfo.Contains(nameof(IParentRecord.Children)), "hasChildren");

            if (parentKeys.Length == 0)
            {
                return new Dictionary<int, int>();
            }

            token.ThrowIfCancellationRequested();

            var selectRange = new RecordRange()
            {
                Filter = new PrimaryKeyInFilter(parentKeys)
            };

            return await this.SelectFieldByPrimaryKeyInternal<int>(parentSource, nameof(IParentRecord.Children), selectRange);
        }
        #endregion
        #region GetDescendantCounts
        /// <summary>
        /// Counts descendants one generation at a time. The children of the given parents are
        /// counted under the child media type, then the method recurses into the children whose
        /// Children value is positive, using the next child media type and its source. It returns
        /// without counting when the source has no parent type, no Children field or no keys.
        /// </summary>
        private async Task GetDescendantCounts(IMediaRecordSource childSource, int[] parentKeys, IDictionary<MediaType, int> counts, CancellationToken token)
        {
            var parentType = (childSource as IChildSource)?.ParentType;
            if (parentType == null || parentKeys.Length == 0 || !childSource.FieldInfo.Contains(nameof(IParentRecord.Children)))
            {
                return;
            }

            var childMediaType = parentType.GetMediaType().GetChildMediaType();
            // Children must belong to one of these parents, and also to the expected child media
            // type when there is one.
            var wrapper = new RecordFilterList(RecordFilterCombineMethod.And)
            {
                new ParentKeyInFilter((IChildSource)childSource, parentKeys)
            };

            if (childMediaType != MediaType.None)
            {
                wrapper.Add(new MediaTypeInFilter(childMediaType));
            }

            var selectRange = new RecordRange(wrapper);

            var selected = await this.SelectFieldByPrimaryKeyInternal<int>(childSource, nameof(IParentRecord.Children), selectRange);
            var nextGenerationParentKeys = new List<int>();
            var attachmentTypes = new List<int>();

            var useSourceType = parentType == typeof(Notebook) || typeof(IScriptRecord).IsAssignableFrom(parentType);
            foreach (var kvp in selected)
            {
                token.ThrowIfCancellationRequested();
                AddMediaTypeCount(childMediaType, 1, counts);

                if (useSourceType)
                {
                    attachmentTypes.Add(kvp.Value);
                }

                // Only children that report a positive Children value are queried in the next
                // generation. For example, children {10: 2, 11: 0} carry only key 10 forward.
                if (kvp.Value > 0)
                {
                    nextGenerationParentKeys.Add(kvp.Key);
                }
            }

            if (useSourceType && attachmentTypes.Count > 0)
            {
                var sourceRange = new RecordRange(new PrimaryKeyInFilter([.. attachmentTypes]));
                var sourceTypes = await this.SelectFieldByPrimaryKeyInternal<int>(childSource, nameof(IChildMediaRecord.SourceType), sourceRange);

                foreach (var kvp in sourceTypes)
                {
                    if (Enum.TryParse(kvp.Value.ToString(), out MediaType mediaType))
                    {
                        AddMediaTypeCount(mediaType, 1, counts);
                    }
                }
            }

            if (nextGenerationParentKeys.Count == 0) return;

            // Recursion stops when no grandchildren were found or the media type has no child
            // type.
            childMediaType = childMediaType.GetChildMediaType();
            if (childMediaType == MediaType.None) return;

            childSource = (IMediaRecordSource)this.GetSource(childMediaType);
            await this.GetDescendantCounts(childSource, [.. nextGenerationParentKeys], counts, token);
        }
        #endregion
        #region CountMediaTypes
        /// <summary>
        /// Counts media types under notebooks. Children are loaded first, then a notebook with an
        /// attachment counts the attachment's type and that attachment's descendants, while a
        /// notebook without one is counted through its own children recursively.
        /// </summary>
        private async Task CountMediaTypes(IReadOnlyArray<Notebook> notebooks, IDictionary<MediaType, int> counts, CancellationToken token)
        {
            await this.LoadChildren(notebooks, token);

            foreach (var notebook in notebooks)
            {
                token.ThrowIfCancellationRequested();

                var mediaType = notebook.Attachment?.MediaType ?? MediaType.None;
                if (mediaType != MediaType.None)
                {
                    // Since document attachment may not be entirely populated, only count items in "most central" doc (the selected notebook page)
                    AddMediaTypeCount(mediaType, 1, counts);

                    // Check for ancestors since re-used notebooks may have empty documents as attachments
                    if (notebook.Attachment is IParentMediaRecord parentAttachment
                        && parentAttachment.MediaType.GetChildMediaType() != MediaType.None
                        && this.GetChildSource(parentAttachment) is IMediaRecordSource mediaSource)
                    {
                        // Descendants are counted only for parent-type attachments whose media
                        // type has a child type and whose child source is a media source.
                        await this.GetDescendantCounts(mediaSource, [parentAttachment.PrimaryKey], counts, token);
                    }
                }
                else
                {
                    await this.CountMediaTypes(notebook.Children.ReadOnly, counts, token);
                }
            }
        }
        #endregion
        #region AddMediaTypeCount
        private static void AddMediaTypeCount(MediaType mediaType, int count, IDictionary<MediaType, int> counts)
        {
            // MediaType.None marks "no type" and must never be counted.
            if (mediaType == MediaType.None)
            {
                Guard.ThrowUnexpected(nameof(AddMediaTypeCount));
            }

            // The first occurrence of a type adds an entry, and later ones add to it.
            if (!counts.ContainsKey(mediaType))
            {
                counts.Add(mediaType, count);
            }
            else
            {
                counts[mediaType] += count;
            }
        }
        #endregion
        #region OnRecordsSelected
        /// <summary>
        /// Marks selected records as clean, sets the global admitted flag when any media is
        /// admitted and registers the records for change notifications when the source tracks
        /// changes. Exceptions are returned as a faulted task instead of being thrown
        /// synchronously, so callers see them where they await.
        /// </summary>
        private Task OnRecordsSelected(IRecordSource source, IReadOnlyArray<IRecord> records)
        {
            try
            {
                foreach (var r in records)
                {
                    // Dirty flags are cleared because freshly read values are the baseline that
                    // later edits are compared against.
                    r.ClearDirty();

                    if (r is IMediaRecord m && m.IsAdmitted)
                    {
                        // This only ever sets the flag to true. Nothing here resets it.
                        Globals.HasAdmittedExhibits = true;
                    }
                }

                // Records are always marked clean, even when nothing is registered.
                if (records.Count == 0 || source.TrackChanges == false)
                {
                    return Task.CompletedTask;
                }

                DataMessenger.RegisterForChangeNotifications(records);
                return Task.CompletedTask;
            }
            catch (Exception ex)
            {
                return Task.FromException(ex);
            }
        }
        #endregion
        #region Helpers
        /// <summary>
        /// Groups records by source, reusing the last resolved source while it still matches, so
        /// input already grouped by source needs few lookups. Only media records go into the lists,
        /// and a source whose records are all non-media still gets an empty entry.
        /// </summary>
        private Dictionary<IRecordSource, List<IRecord>> ToDictionaryBySource(IReadOnlyArray<IRecord> records)
        {
            var groupedRecords = new Dictionary<IRecordSource, List<IRecord>>();

            // Hack to reduce finding the source for each record
            IRecordSource? source = null;

            foreach (var r in records)
            {
                if (source is null || !source.IsSource(r))
                {
                    source = this.GetSource(r);
                }

                if (!groupedRecords.TryGetValue(source, out var list))
                {
                    list = [];
                    groupedRecords.Add(source, list);
                }

                if (r is IMediaRecord m)
                {
                    list.Add(m);
                }
            }

            return groupedRecords;
        }

        /// <summary>
        /// Set once in the constructor. The IFindMedia members forward to it.
        /// </summary>
        protected IMediaFinder Finder
        {
            get;
        }
        #endregion
    }
}
