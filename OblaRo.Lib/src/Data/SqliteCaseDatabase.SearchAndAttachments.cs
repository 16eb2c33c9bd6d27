/*
 * Builds SQLite query text for case records and runs each query through SelectValue, which reads
 * rows into a list through a row-reader callback such as TryGetRecordSearchResult or
 * TryGetMediaDatabaseKey. SelectIds assembles one common table expression per accepted filter and
 * per match stage, adds optional scene and link expressions, and combines everything as a UNION
 * that is grouped, ordered and limited. The other queries take a dotted identifier column
 * (SourceId or Name), split it into integer level ids inside SQL, and join those ids back to the
 * L1Media, L2Media and L3Media tables. Input key lists are split into batches of
 * MaxInArgumentCount, one query runs per batch, and sorting and deduplication happen in C# after
 * all batches are read.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Models;

namespace OblaRo.Data
{
    public partial class SqliteCaseDatabase : SqliteDatabase, ISqliteCaseDatabase
    {
        /// <summary>
        /// Returns all records whose text matches a search term in the specified query/read-only
        /// transaction.
        /// </summary>
        /// <param name="txn">Transaction for the query</param>
        /// <param name="options">Options describing the query</param>
        /// <param name="token">An optional token for cancelling the query</param>
        /// <returns>Matching search results</returns>
        public IReadOnlyArray<RecordSearchResult> SelectIds(ITransaction txn, IRecordSearchOptions options, CancellationToken token = default)
        {
            // Cancellation is checked once here, before any SQL is built; the same token is also
            // handed to SelectValue so the query itself can be cancelled.
            token.ThrowIfCancellationRequested();

            // The same raw query text is passed to every per-filter SQL builder below, at every
            // match stage.
            var query = options.Query;
            // Stays null unless the query can be read as a media id, and every builder receives it
            // either way.
            var mediaIdLike = (MediaId?)null;
            // Parsing the query as a media id is only attempted when at least one filter has
            // IsAnyMedia set, and the Clean parse option is used.
            if (options.Filters.Any(f => f.IsAnyMedia) && MediaId.TryParse(query, MediaIdParseOption.Clean, out var parsedMediaId))
            {
                mediaIdLike = parsedMediaId;
            }

            // Each list holds the CTE names produced for one match stage, and its current Count
            // provides the numeric suffix of the next name at that stage.
            var exactFilterNames = new List<string>();
            var startsWithFilterNames = new List<string>();
            var containsFilterNames = new List<string>();
            // These two maps are keyed by a media CTE name and point to the scene CTE or link CTE
            // that the same filter produced, so the union step can decide how to join them.
            var sceneToMediaFilters = new Dictionary<string, string>();
            var linkToMediaFilters = new Dictionary<string, string>();

            // With no options the search falls back to the Exact level. Each stage below runs when
            // this level is at or above that stage's level in enum order, so the level decides how
            // many CTEs a single filter emits.
            var queryMatchLevel = options?.QueryMatchLevel ?? RecordSearchQueryMatchLevel.Exact;
            var filters = options?.Filters.ToList() ?? new List<RecordSearchFilter>();
            var admittedMediaOnly = options?.AdmittedMediaOnly ?? false;

            var tempTablesSql = new List<string>();
            // The same result range is passed to every per-filter builder and, at the end, to
            // GetLimitClause.
            var resultRange = options?.ResultRange;
            // Overwritten on every accepted filter, so it only ever holds the scene type of the
            // filter currently being processed.
            var constSceneTypes = (MediaType?)null;

            foreach (var filter in filters)
            {
                string matchExactSql = null,
                    matchStartsWithSql = null,
                    matchContainsSql = null;

                // The media type's level picks the builder. A null MediaType makes every level
                // test false, so the filter falls through to the skip branch.
                if (filter.MediaType?.IsL1MediaType() == true)
                {
                    var hasTranscript = filter.HasSyncedTranscript;
                    // HasSyncedTranscript is passed on only for depositions; for every other L1
                    // type the builder receives null.
                    if (filter.MediaType != MediaType.Deposition)
                    {
                        hasTranscript = null; // this field only applies to depositions
                    }

                    if (queryMatchLevel >= RecordSearchQueryMatchLevel.Exact)
                    {
                        matchExactSql = GetFilterWithSelectForL1(
                            filter.MediaType!.Value,
                            resultRange,
                            mediaIdLike,
                            query,
                            RecordSearchQueryMatchLevel.Exact,
                            admittedMediaOnly,
                            hasTranscript);
                    }

                    if (queryMatchLevel >= RecordSearchQueryMatchLevel.BeginsWith)
                    {
                        matchStartsWithSql = GetFilterWithSelectForL1(
                            filter.MediaType!.Value,
                            resultRange,
                            mediaIdLike,
                            query,
                            RecordSearchQueryMatchLevel.BeginsWith,
                            admittedMediaOnly,
                            hasTranscript);
                    }

                    if (queryMatchLevel >= RecordSearchQueryMatchLevel.Contains)
                    {
                        matchContainsSql = GetFilterWithSelectForL1(
                            filter.MediaType!.Value,
                            resultRange,
                            mediaIdLike,
                            query,
                            RecordSearchQueryMatchLevel.Contains,
                            admittedMediaOnly,
                            hasTranscript);
                    }
                }
                else if (filter.MediaType?.IsL2MediaType() == true)
                {
                    if (queryMatchLevel >= RecordSearchQueryMatchLevel.Exact)
                    {
                        // The L2 builder takes the query text in two parameter positions, and both
                        // receive the same value.
                        matchExactSql = GetFilterWithSelectForL2(
                            filter.MediaType!.Value,
                            resultRange,
                            mediaIdLike,
                            query,
                            query,
                            RecordSearchQueryMatchLevel.Exact,
                            admittedMediaOnly);
                    }

                    if (queryMatchLevel >= RecordSearchQueryMatchLevel.BeginsWith)
                    {
                        matchStartsWithSql = GetFilterWithSelectForL2(
                            filter.MediaType!.Value,
                            resultRange,
                            mediaIdLike,
                            query,
                            query,
                            RecordSearchQueryMatchLevel.BeginsWith,
                            admittedMediaOnly);
                    }

                    if (queryMatchLevel >= RecordSearchQueryMatchLevel.Contains)
                    {
                        matchContainsSql = GetFilterWithSelectForL2(
                            filter.MediaType!.Value,
                            resultRange,
                            mediaIdLike,
                            query,
                            query,
                            RecordSearchQueryMatchLevel.Contains,
                            admittedMediaOnly);
                    }
                }
                else if (filter.MediaType?.IsL3MediaType() == true)
                {
                    // L3 filters use the same three stages as L1 and L2, but their builder takes
                    // neither transcript nor second query arguments.
                    if (queryMatchLevel >= RecordSearchQueryMatchLevel.Exact)
                    {
                        matchExactSql = GetFilterWithSelectForL3(filter.MediaType!.Value, resultRange, mediaIdLike, query, RecordSearchQueryMatchLevel.Exact, admittedMediaOnly);
                    }

                    if (queryMatchLevel >= RecordSearchQueryMatchLevel.BeginsWith)
                    {
                        matchStartsWithSql = GetFilterWithSelectForL3(filter.MediaType!.Value, resultRange, mediaIdLike, query, RecordSearchQueryMatchLevel.BeginsWith, admittedMediaOnly);
                    }

                    if (queryMatchLevel >= RecordSearchQueryMatchLevel.Contains)
                    {
                        matchContainsSql = GetFilterWithSelectForL3(filter.MediaType!.Value, resultRange, mediaIdLike, query, RecordSearchQueryMatchLevel.Contains, admittedMediaOnly);
                    }
                }
                else
                {
                    // Filters whose media type is null or not L1, L2 or L3 add no SQL and do not
                    // advance any name counter.
                    continue;
                }

                // The names must be unique because all of them go into a single WITH clause. For
                // example, at the Contains level the second accepted filter gets media1_exact,
                // media1_beginswith and media1_contains.
                var matchExactMediaName = $"media{exactFilterNames.Count}_exact";
                var matchStartsWithMediaName = $"media{startsWithFilterNames.Count}_beginswith";
                var matchContainsMediaName = $"media{containsFilterNames.Count}_contains";

                // These gates use the same comparisons as the builder calls above, so a name is
                // only registered when its SQL string was actually produced.
                if (queryMatchLevel >= RecordSearchQueryMatchLevel.Exact)
                {
                    exactFilterNames.Add(matchExactMediaName);
                    tempTablesSql.Add(matchExactMediaName + " AS (" + matchExactSql + ")");
                }

                if (queryMatchLevel >= RecordSearchQueryMatchLevel.BeginsWith)
                {
                    startsWithFilterNames.Add(matchStartsWithMediaName);
                    tempTablesSql.Add(matchStartsWithMediaName + " AS (" + matchStartsWithSql + ")");
                }

                if (queryMatchLevel >= RecordSearchQueryMatchLevel.Contains)
                {
                    containsFilterNames.Add(matchContainsMediaName);
                    tempTablesSql.Add(matchContainsMediaName + " AS (" + matchContainsSql + ")");
                }

                constSceneTypes = filter.SceneType;

                // A scene CTE is added only when the current filter has a SceneType.
                if (constSceneTypes != null)
                {
                    // For a linked filter the scene CTE is built against Designation rather than
                    // against the filter's own media type.
                    var firstMediaType = filter.IsLinked == true ? MediaType.Designation : filter.MediaType!.Value;
                    var sceneMatchSql = GetFilterWithSelectForScenes(firstMediaType, constSceneTypes.Value);
                    // The suffix counts map entries rather than scene CTEs. At the Contains level
                    // each scene filter adds three entries, so the first is scenes0 and the next
                    // is scenes3, which keeps the names unique.
                    var sceneMatchName = $"scenes{sceneToMediaFilters.Count}";
                    tempTablesSql.Add(sceneMatchName + " AS (" + sceneMatchSql + ")");

                    if (queryMatchLevel >= RecordSearchQueryMatchLevel.Exact)
                    {
                        // Dictionary.Add throws on a duplicate key, but media CTE names are unique
                        // within their list, so each key is added at most once.
                        sceneToMediaFilters.Add(matchExactMediaName, sceneMatchName);
                    }

                    if (queryMatchLevel >= RecordSearchQueryMatchLevel.BeginsWith)
                    {
                        sceneToMediaFilters.Add(matchStartsWithMediaName, sceneMatchName);
                    }

                    if (queryMatchLevel >= RecordSearchQueryMatchLevel.Contains)
                    {
                        sceneToMediaFilters.Add(matchContainsMediaName, sceneMatchName);
                    }
                }

                // A link CTE is added only when IsLinked is true. Its name suffix grows the same
                // way as the scene suffix above.
                if (filter.IsLinked == true)
                {
                    var linkMatchSql = GetFilterWithSelectForLinks(filter.MediaType!.Value);
                    var linkMatchName = $"links{linkToMediaFilters.Count}";
                    tempTablesSql.Add(linkMatchName + " AS (" + linkMatchSql + ")");

                    if (queryMatchLevel >= RecordSearchQueryMatchLevel.Exact)
                    {
                        linkToMediaFilters.Add(matchExactMediaName, linkMatchName);
                    }

                    if (queryMatchLevel >= RecordSearchQueryMatchLevel.BeginsWith)
                    {
                        linkToMediaFilters.Add(matchStartsWithMediaName, linkMatchName);
                    }

                    if (queryMatchLevel >= RecordSearchQueryMatchLevel.Contains)
                    {
                        linkToMediaFilters.Add(matchContainsMediaName, linkMatchName);
                    }
                }
            }

            var unionSqlItems = new List<string>();

            // Union parts are emitted with all exact CTEs first, then begins-with, then contains.
            // Each part receives its 1-based position in this order as unionSqlItems.Count + 1.
            foreach (var filterInfo in exactFilterNames.Concat(startsWithFilterNames).Concat(containsFilterNames))
            {
                // A filter with a scene CTE and a link CTE uses the link union form. One with only
                // a scene CTE uses the scene form. Anything else, including a linked filter that
                // has no SceneType, uses the plain media form.
                if (sceneToMediaFilters.TryGetValue(filterInfo, out var sceneFilterSql))
                {
                    if (linkToMediaFilters.TryGetValue(filterInfo, out var linkFilterSql))
                    {
                        unionSqlItems.Add(
                            GetFilterUnionSelectForLinks(linkFilterSql, sceneFilterSql, filterInfo,
                                unionSqlItems.Count + 1));
                    }
                    else
                    {
                        unionSqlItems.Add(GetFilterUnionSelectForScenes(sceneFilterSql, filterInfo,
                            unionSqlItems.Count + 1));
                    }
                }
                else
                {
                    unionSqlItems.Add(GetFilterUnionSelectForMedia(filterInfo, unionSqlItems.Count + 1));
                }
            }

            // If every filter was skipped, there is no valid WITH clause to run, so an empty
            // result is returned and no query is sent.
            if (tempTablesSql.Count == 0 || unionSqlItems.Count == 0)
            {
                return ReadOnlyArray<RecordSearchResult>.Empty;
            }

            // The limit clause is derived from the same result range that was passed to every
            // filter builder.
            var limitSql = GetLimitClause(resultRange);

            // The CTEs are joined with commas and the union parts with UNION, which drops
            // identical rows. GROUP BY then collapses rows that share the same media, scene and
            // link key columns, and ORDER BY sort_relevance orders what is left before the limit
            // is applied.
            var finalSql =
                $@"WITH 
    {tempTablesSql.Join("," + Str.Nl, int.MaxValue)}
SELECT
    *
FROM (
    {unionSqlItems.Join(Str.Nl + "UNION" + Str.Nl, int.MaxValue)}
) 
GROUP BY
    media_mediaType, media_l1id, media_l2id, media_l3id, media_l4id, 
    scene_mediaType, scene_l1id, scene_l2id, scene_l3id, scene_l4id,
    link_mediaType,  link_l1id,  link_l2id,  link_l3id,  link_l4id
ORDER BY
    sort_relevance
{limitSql}";

            var results = new List<RecordSearchResult>();

            // Runs the assembled statement in the caller's transaction, reading each row through
            // TryGetRecordSearchResult into results.
            SelectValue(txn, finalSql, TryGetRecordSearchResult, results, token);

            return results.AsReadOnlyArray();
        }

        /// <summary>
        /// Returns segment summaries (ids, barcodes, duration, path and file name) for segments
        /// that scene records point to, given a list of script or scene ids. Errors go to
        /// HandleError and are rethrown.
        /// </summary>
        public IReadOnlyArray<ISegmentSummary> SelectSegmentSummariesByScene(
            ITransaction txn,
            IReadOnlyArray<DatabaseId> scriptOrSceneIds,
            CancellationToken token = default)
        {
            try
            {
                var results = new List<SegmentSummary>();

                // Ids are queried in batches of MaxInArgumentCount so each generated WHERE clause
                // stays bounded; one SQL statement runs per batch.
                foreach (var scriptOrSceneIdBatch in scriptOrSceneIds.Batch(MaxInArgumentCount))
                {
                    // A batch for which no WHERE clause can be built is skipped, so it adds no
                    // rows.
                    if (!TryGetWhereClauseForScriptOrScene("l1Id", "AutoId", scriptOrSceneIdBatch, out var scriptOrSceneIdsWhereClause))
                    {
                        continue;
                    }

                    // The subquery appends '.0.0.0' to SourceId so that missing parts read as 0.
                    // Calling SQLite substr with start 0 returns one character fewer than the
                    // length, so it yields exactly the text before the dot. For example, "12.34"
                    // becomes "12.34.0.0.0", giving l1id 12 and l2id 34. Only rows whose l2 entry
                    // has a Limits row with L3Id 0 survive the inner joins, and the duration is
                    // Stop minus Start.
                    var sql = $@"SELECT DISTINCT
  l1.MediaType l1Type,
  l1.AutoId l1id,
  l2.AutoId l2id,
  0 l3id,
  0 l4id,
  l1.Id l1Barcode,
  l2.BarcodeId l2Barcode,
  0 l3Barcode,
  0 l4Barcode,
  lim.Stop - lim.Start duration,
  l2.RelativePath,
  l2.Filename
FROM (
  SELECT DISTINCT
           cast(substr(SourceId || '.0.0.0', 0, instr(SourceId || '.0.0.0', '.')) as integer) l1id,
    cast(substr(substr(SourceId || '.0.0.0',    instr(SourceId || '.0.0.0', '.') + 1),
       0, instr(substr(SourceId || '.0.0.0',    instr(SourceId || '.0.0.0', '.') + 1), '.')) as integer) l2id,
    0 l3id,
    0 l4id
  FROM
    L2Media
  WHERE
    MediaType IN (
      {((int)MediaType.DesignationScene)},{((int)MediaType.MediaScene)},{((int)MediaType.TimelineScene)}
    )
    AND SourceType IN (
      {((int)MediaType.AudiovisualSegment)},{((int)MediaType.DepositionSegment)},
      {((int)MediaType.AudiovisualSegment)},{((int)MediaType.DepositionSegment)}
    )
    AND ({scriptOrSceneIdsWhereClause})
) s
INNER JOIN
  L1Media l1 ON l1.AutoId = s.l1id
INNER JOIN
  L2Media l2 ON l1.AutoId = l2.L1Id AND s.l2id = l2.AutoId
INNER JOIN
  Limits lim on lim.l2Id = l2.AutoId AND lim.L3Id = 0
WHERE
  s.l2id = l2.AutoId
ORDER BY
  l1id, l2id, l3id, l4id";
                    // Rows from every batch are appended to the same list.
                    SelectValue(txn, sql, TryGetSegmentSummary, results, token);
                }

                // Each batch is ordered in SQL, but the batches are not ordered relative to each
                // other, so the combined list is sorted here.
                results.Sort();
                return results.AsReadOnlyArray();
            }
            catch (Exception e)
            {
                // HandleError receives the transaction's retry flag. The bare throw that follows
                // rethrows the same exception with its stack trace intact.
                this.HandleError(e, null, txn.IsRetryAllowed);
                throw;
            }
        }

        /// <summary>
        /// Returns the script records of the given script media type.
        /// </summary>
        /// <param name="txn">Database query/read-only transaction</param>
        /// <param name="scriptMediaType">The media type of the script to query for</param>
        /// <param name="token">An optional token for cancelling the query</param>
        /// <returns>An array of script records</returns>
        public IReadOnlyArray<IScriptRecord> SelectScripts(ITransaction txn, MediaType scriptMediaType,
            CancellationToken token = default)
        {
            // Only the three script media types are queried; any other type returns an empty array
            // without touching the database.
            if (scriptMediaType is not (MediaType.MediaScript or MediaType.DesignationScript or MediaType.TimelineScript))
            {
                return ReadOnlyArray<IScriptRecord>.Empty;
            }

            try
            {
                // The column list follows the L1Media field names. Children is replaced by a count
                // of joined scene rows and every other field is read from the scripts alias.
                // Because count skips nulls, a script with no scenes reports 0.
                var l1MediaColumns = DataContext.RecordSources.L1Media.FieldInfo.AllFieldNames
                    .Select(n => n == "Children" ? " count(scenes.AutoId) Children" : "scripts." + n)
                    .ToArray();
                // Scenes are the L2Media rows whose type is the child type of the requested script
                // type.
                var sceneMediaType = scriptMediaType.GetChildMediaType();

                // Each scene's SourceId is split into three ids in the same way as above. The
                // WHERE clause keeps scripts that have no scenes, plus scenes whose non-zero l2
                // and l3 parts resolve to existing rows. For example, "5.7" gives att_l3id 0, so
                // it passes only if L2Media row 7 belongs to L1 row 5. Scripts whose Flags equal
                // IsHidden are excluded, and GROUP BY yields one row per script.
                var sql =
                    $@"SELECT
  {string.Join(",", l1MediaColumns)}
FROM 
  L1Media scripts
  LEFT OUTER JOIN (
    SELECT
      AutoId,
      L1Id,
                    CAST(substr(SourceId || '.0.0.0', 0, instr(SourceId || '.0.0.0', '.')) AS INTEGER) att_l1id,
             CAST(substr(substr(SourceId || '.0.0.0', instr(SourceId || '.0.0.0', '.') + 1), 0,
                   instr(substr(SourceId || '.0.0.0', instr(SourceId || '.0.0.0', '.') + 1), '.')) AS INTEGER) att_l2id,
      CAST(substr(substr(substr(SourceId || '.0.0.0', instr(SourceId || '.0.0.0', '.') + 1),
                   instr(substr(SourceId || '.0.0.0', instr(SourceId || '.0.0.0', '.') + 1), '.') + 1), 0,
            instr(substr(substr(SourceId || '.0.0.0', instr(SourceId || '.0.0.0', '.') + 1),
                   instr(substr(SourceId || '.0.0.0', instr(SourceId || '.0.0.0', '.') + 1), '.') + 1), '.')) AS INTEGER) att_l3id,
      0 att_l4id
    FROM 
      L2Media
    WHERE MediaType = {(int)sceneMediaType}
  ) scenes ON scripts.AutoId = scenes.L1Id
  LEFT OUTER JOIN 
    L1Media l1 ON l1.AutoId = scenes.att_l1id
  LEFT OUTER JOIN
    L2Media l2 ON l1.AutoId = l2.L1Id AND scenes.att_l2id = l2.AutoId
  LEFT OUTER JOIN
    L3Media l3 ON l2.AutoId = l3.L2Id AND scenes.att_l3id = l3.AutoId
WHERE
  scripts.MediaType = {(int)scriptMediaType}
  AND scripts.Flags <> {(int)L1Flags.IsHidden}
  AND (
    scenes.AutoId IS NULL
    OR scenes.att_l2id = coalesce(l2.AutoId, 0) AND scenes.att_l3id = coalesce(l3.AutoId, 0)
  )
GROUP BY scripts.AutoId";

                var results = new List<IScriptRecord>();

                // Each grouped row is read into a script record by TryGetScript.
                SelectValue(txn, sql, TryGetScript, results, token);

                return results.AsReadOnlyArray();
            }
            catch (Exception e)
            {
                this.HandleError(e, null, txn.IsRetryAllowed);
                throw;
            }
        }

        /// <summary>
        /// Resolves notebook keys to the media keys named in each notebook's Name column. Results
        /// are sorted and free of repeats.
        /// </summary>
        private IReadOnlyArray<MediaDatabaseKey> SelectNotebookAttachmentIds(ITransaction txn,
            IReadOnlyArray<int> notebookKeys, CancellationToken token = default)
        {
            var results = new List<MediaDatabaseKey>();

            foreach (var notebookKeyBatch in notebookKeys.Batch(MaxInArgumentCount))
            {
                // The keys are integers and are written straight into the IN list, one batch at a
                // time.
                var notebookKeysToSearch = string.Join(",", notebookKeyBatch);
                // Name is split into l1, l2 and l3 ids with the same '.0.0.0' padding used for
                // SourceId. The subquery keeps only rows with Flags = 1. The outer WHERE drops any
                // row whose non-zero l2 or l3 id does not resolve to a row under its parent, while
                // missing parts read as 0 and match the coalesce defaults.
                var sql = $@"SELECT DISTINCT
  l1.MediaType l1Type,
  l1.AutoId l1id,
  coalesce(l2.AutoId, 0) l2id,
  coalesce(l3.AutoId, 0) l3id,
  0 l4id,
  l1.Id l1Barcode,
  coalesce(l2.BarcodeId, 0) l2Barcode,
  coalesce(l3.BarcodeId, 0) l3Barcode,
  0 l4Barcode
FROM (
  SELECT
                  cast(substr(Name || '.0.0.0', 0, instr(Name || '.0.0.0', '.')) as integer) l1id,
           cast(substr(substr(Name || '.0.0.0',    instr(Name || '.0.0.0', '.') + 1), 0,
                 instr(substr(Name || '.0.0.0',    instr(Name || '.0.0.0', '.') + 1), '.')) as integer) l2id,
    cast(substr(substr(substr(Name || '.0.0.0',    instr(Name || '.0.0.0', '.') + 1),
                 instr(substr(Name || '.0.0.0',    instr(Name || '.0.0.0', '.') + 1), '.') + 1), 0,
          instr(substr(substr(Name || '.0.0.0',    instr(Name || '.0.0.0', '.') + 1),
                 instr(substr(Name || '.0.0.0',    instr(Name || '.0.0.0', '.') + 1), '.') + 1), '.')) as integer) l3id,
    0 l4id
  FROM
    Notebooks
  WHERE
    Flags = 1
    AND AutoId IN ({notebookKeysToSearch})
) n
INNER JOIN
  L1Media l1 ON l1.AutoId = n.l1id
LEFT OUTER JOIN
  L2Media l2 ON l1.AutoId = l2.L1Id AND n.l2id = l2.AutoId
LEFT OUTER JOIN
  L3Media l3 ON l2.AutoId = l3.L2Id AND n.l3id = l3.AutoId
WHERE
  n.l2id = coalesce(l2.AutoId, 0)
  AND n.l3id = coalesce(l3.AutoId, 0)
ORDER BY
  l1id, l2id, l3id, l4id";

                // Keys from every batch accumulate in one list.
                SelectValue(txn, sql, TryGetMediaDatabaseKey, results, token);
            }

            // SELECT DISTINCT only removes repeats within a single batch, so the combined list is
            // sorted and then deduplicated across all batches.
            results.Sort();
            results.Dedupe();

            return results.AsReadOnlyArray();
        }

        /// <summary>
        /// Resolves L4Media rows, chosen by AutoId, to the media keys their SourceId points at,
        /// using the same batching, parsing and deduplication as the notebook lookup.
        /// </summary>
        private IReadOnlyArray<MediaDatabaseKey> SelectLinkAttachmentIds(ITransaction txn,
            IReadOnlyArray<int> linkKeys, CancellationToken token = default)
        {
            var results = new List<MediaDatabaseKey>();

            foreach (var linkKeyBatch in linkKeys.Batch(MaxInArgumentCount))
            {
                var scriptOrSceneIdsCommaSeparated = string.Join(",", linkKeyBatch);
                // The level-resolution rules match the notebook query, except that the ids come
                // from L4Media.SourceId and there is no flag filter.
                var sql = $@"SELECT DISTINCT
  l1.MediaType l1Type,
  l1.AutoId l1id,
  coalesce(l2.AutoId, 0) l2id,
  coalesce(l3.AutoId, 0) l3id,
  0 l4id,
  l1.Id l1Barcode,
  coalesce(l2.BarcodeId, 0) l2Barcode,
  coalesce(l3.BarcodeId, 0) l3Barcode,
  0 l4Barcode
FROM (
  SELECT
                  cast(substr(SourceId || '.0.0.0', 0, instr(SourceId || '.0.0.0', '.')) as integer) l1id,
           cast(substr(substr(SourceId || '.0.0.0',    instr(SourceId || '.0.0.0', '.') + 1), 0,
                 instr(substr(SourceId || '.0.0.0',    instr(SourceId || '.0.0.0', '.') + 1), '.')) as integer) l2id,
    cast(substr(substr(substr(SourceId || '.0.0.0',    instr(SourceId || '.0.0.0', '.') + 1),
                 instr(substr(SourceId || '.0.0.0',    instr(SourceId || '.0.0.0', '.') + 1), '.') + 1), 0,
          instr(substr(substr(SourceId || '.0.0.0',    instr(SourceId || '.0.0.0', '.') + 1),
                 instr(substr(SourceId || '.0.0.0',    instr(SourceId || '.0.0.0', '.') + 1), '.') + 1), '.')) as integer) l3id,
    0 l4id
  FROM
    L4Media
  WHERE
    AutoId IN ({scriptOrSceneIdsCommaSeparated})
) links
INNER JOIN
  L1Media l1 ON l1.AutoId = links.l1id
LEFT OUTER JOIN
  L2Media l2 ON l1.AutoId = l2.L1Id AND links.l2id = l2.AutoId
LEFT OUTER JOIN
  L3Media l3 ON l2.AutoId = l3.L2Id AND links.l3id = l3.AutoId
WHERE
  links.l2id = coalesce(l2.AutoId, 0)
  AND links.l3id = coalesce(l3.AutoId, 0)
ORDER BY
  l1id, l2id, l3id, l4id";

                SelectValue(txn, sql, TryGetMediaDatabaseKey, results, token);
            }

            // Sorting and deduplication combine the batches into one ordered list with no repeated
            // keys.
            results.Sort();
            results.Dedupe();

            return results.AsReadOnlyArray();
        }

        /// <summary>
        /// Resolves script or scene ids to the media keys their scene rows reference through
        /// SourceId. Keys are resolved down to level 3, and the result is sorted and deduplicated.
        /// </summary>
        private IReadOnlyArray<MediaDatabaseKey> SelectSceneAttachmentIds(ITransaction txn,
            IReadOnlyArray<DatabaseId> scriptOrSceneIds, CancellationToken token = default)
        {
            var results = new List<MediaDatabaseKey>();

            foreach (var scriptOrSceneIdBatch in scriptOrSceneIds.Batch(MaxInArgumentCount))
            {
                // As in the segment summary query, a batch that yields no WHERE clause is skipped
                // instead of running a query without a filter.
                if (!TryGetWhereClauseForScriptOrScene("l1Id", "AutoId", scriptOrSceneIdBatch,
                        out var scriptOrSceneIdsWhereClause))
                {
                    continue;
                }

                // Only the three scene media types are read. Unlike the segment query, l2 and l3
                // use outer joins checked through coalesce, so a SourceId that names only an L1
                // record still returns that record with zero l2 and l3 ids.
                var sql = $@"SELECT DISTINCT
  l1.MediaType l1Type,
  l1.AutoId l1id,
  coalesce(l2.AutoId, 0) l2id,
  coalesce(l3.AutoId, 0) l3id,
  0 l4id,
  l1.Id l1Barcode,
  coalesce(l2.BarcodeId, 0) l2Barcode,
  coalesce(l3.BarcodeId, 0) l3Barcode,
  0 l4Barcode
FROM (
  SELECT
                  cast(substr(SourceId || '.0.0.0', 0, instr(SourceId || '.0.0.0', '.')) as integer) l1id,
           cast(substr(substr(SourceId || '.0.0.0',    instr(SourceId || '.0.0.0', '.') + 1), 0,
                 instr(substr(SourceId || '.0.0.0',    instr(SourceId || '.0.0.0', '.') + 1), '.')) as integer) l2id,
    cast(substr(substr(substr(SourceId || '.0.0.0',    instr(SourceId || '.0.0.0', '.') + 1),
                 instr(substr(SourceId || '.0.0.0',    instr(SourceId || '.0.0.0', '.') + 1), '.') + 1), 0,
          instr(substr(substr(SourceId || '.0.0.0',    instr(SourceId || '.0.0.0', '.') + 1),
                 instr(substr(SourceId || '.0.0.0',    instr(SourceId || '.0.0.0', '.') + 1), '.') + 1), '.')) as integer) l3id,
    0 l4id
  FROM
    L2Media
  WHERE
    MediaType IN ({((int)MediaType.DesignationScene)},{((int)MediaType.MediaScene)},{((int)MediaType.TimelineScene)})
    AND ({scriptOrSceneIdsWhereClause})
) s
INNER JOIN
  L1Media l1 ON l1.AutoId = s.l1id
LEFT OUTER JOIN
  L2Media l2 ON l1.AutoId = l2.L1Id AND s.l2id = l2.AutoId
LEFT OUTER JOIN
  L3Media l3 ON l2.AutoId = l3.L2Id AND s.l3id = l3.AutoId
WHERE
  s.l2id = coalesce(l2.AutoId, 0)
  AND s.l3id = coalesce(l3.AutoId, 0)
ORDER BY
  l1id, l2id, l3id, l4id";
                // Results are collected across all batches before the final sort.
                SelectValue(txn, sql, TryGetMediaDatabaseKey, results, token);
            }

            // Sorting and deduplication turn the batch results into one ordered list with no
            // repeated keys, as in the two lookups above.
            results.Sort();
            results.Dedupe();

            return results.AsReadOnlyArray();
        }
    }
}
