/*
 * Read queries for a SQLite case database that summarize designations and segments, resolve
 * related ids and build file paths for case media. Methods that put caller-supplied id lists into
 * SQL IN lists split them with Batch(MaxInArgumentCount) and gather the rows of every batch into
 * one result. Several queries take a dotted SourceId or shared id apart inside SQL with nested
 * substr and instr calls, casting each part to an integer. Every public method runs its work
 * inside a try block; on any exception it calls HandleError with the transaction's IsRetryAllowed
 * flag and then rethrows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Services;

namespace OblaRo.Data
{
  public partial class SqliteCaseDatabase : SqliteDatabase, ISqliteCaseDatabase
  {
    /// <summary>
    /// Maps each scene reached through a designation source to the highlighter of the Limits row on
    /// that designation. The results dictionary is shared by all batches, so a scene seen twice,
    /// even in different batches, throws.
    /// </summary>
    public Dictionary<DatabaseId, int> SelectSceneIdsByHighlighterId(ITransaction txn,
      IReadOnlyArray<int> highlighterIds, CancellationToken token = default)
    {
      try
      {
        Dictionary<DatabaseId, int> results = new Dictionary<DatabaseId, int>();

        foreach (var ids in highlighterIds.Batch(MaxInArgumentCount))
        {
          // The derived DesignationId is the third dot-separated part of SourceId. SourceId
          // "5.7.9" becomes "5.7.9.", then "7.9." after the first dot, then "9." after the second,
          // and substr from 0 with length instr('9.', '.') = 2 yields "9". The appended dot lets
          // the last part be found when no dot follows it.
          string query =
            @$"SELECT
  scripts.MediaType,
  scripts.AutoId l1,
  desSceneIds.AutoId l2,
  0 l3,
  0 l4,
  limits.HighlighterId
FROM
  l1media scripts
INNER JOIN(
  SELECT
    AutoId,
    L1id,
    CAST (substr(substr(substr(SourceId || '.', instr(SourceId || '.', '.') + 1), 
                  instr(substr(SourceId || '.', instr(SourceId || '.', '.') + 1), '.') + 1), 0, 
           instr(substr(substr(SourceId || '.', instr(SourceId || '.', '.') + 1),
                  instr(substr(SourceId || '.', instr(SourceId || '.', '.') + 1), '.') + 1), '.') ) AS INTEGER) DesignationId
FROM
  L2Media
WHERE
  SourceType = {(int)MediaType.Designation} 
  AND SourceId IS NOT NULL
) desSceneIds ON desSceneIds.L1id = scripts.AutoId
INNER JOIN
  Limits limits ON limits.L3Id = desSceneIds.DesignationId
WHERE limits.HighlighterId IN({String.Join(",", ids)})";

          // Each row carries five id columns (type, l1, l2 and zeros for l3 and l4) plus
          // HighlighterId. TryGetIntegerByMediaDatabaseId reads the row into a pair, and null
          // results are dropped.
          foreach(var result in SelectValue<Tuple<DatabaseId, int>>(txn, query,
            TryGetIntegerByMediaDatabaseId, false, token)
            .WhereNotNull())
          {
            // A scene mapped to more than one highlighter is treated as an unexpected state, not
            // silently overwritten.
            if (results.ContainsKey(result.Item1))
              Guard.ThrowUnexpected(nameof(SelectSceneIdsByHighlighterId));

            results.Add(result.Item1, result.Item2);
          }
        }

        return results;
      }
      catch (Exception e)
      {
        HandleError(e, null, txn.IsRetryAllowed);

        throw;
      }
    }

    /// <summary>
    /// Finds treatment and clip records whose first shared treatment or first shared clip points at
    /// an id under one of the given ancestors. Their ids go through FillIntermediateIds before they
    /// are returned.
    /// </summary>
    public IReadOnlyArray<DatabaseId> SelectAnnotationRecordIdsBySharedL1Id(
      ITransaction txn, IReadOnlyArray<DatabaseId> ancestorIds,
      CancellationToken token = default)
    {
      try
      {
        string s = string.Join(",", (int) MediaType.Treatment,
          (int) MediaType.Clip);
        // Only element [0] of the SharedTreatments and SharedClips arrays is read. Shared id
        // "4.12.30" splits into l1id2 4, l2id2 12 and l3id2 30; the last part runs to the end of
        // the string. The second id takes its MediaType from the sharing record's own l1 row, and
        // UNION drops rows that appear in both halves.
        string queryShareableNoteClip = @$" SELECT l1.MediaType l1type,
   l1.AutoId l1id,
   l2.AutoId l2id,
   l3.AutoId l3id,
   0 l4id,
   l1.MediaType l1type2,
          cast(substr(l3.shared_id, 0, instr(l3.shared_id, '.')) as integer) l1id2,
   cast(substr(substr(l3.shared_id,    instr(l3.shared_id, '.') + 1), 0,
         instr(substr(l3.shared_id,    instr(l3.shared_id, '.') + 1), '.')) AS INTEGER) l2id2,
   cast(substr(substr(l3.shared_id,    instr(l3.shared_id, '.') + 1),
         instr(substr(l3.shared_id,    instr(l3.shared_id, '.') + 1), '.') + 1) AS INTEGER) l3id2,
   0 l4id2
 FROM (
     SELECT AutoId, L2id, json_extract(Options, '$.SharedTreatments[0]') shared_id
     FROM L3Media
     WHERE MediaType IN ({s})
       AND Options is not null
   ) l3
   INNER JOIN
     l2media l2 ON l3.l2id = l2.AutoId
   INNER JOIN
     l1media l1 ON l2.l1id = l1.AutoId
   WHERE l3.shared_id is not null
 UNION
 SELECT l1.MediaType l1type,
   l1.AutoId l1id,
   l2.AutoId l2id,
   l3.AutoId l3id,
   0 l4id,
   l1.MediaType l1type2,
          cast(substr(l3.shared_id, 0, instr(l3.shared_id, '.')) as integer) l1id2,
   cast(substr(substr(l3.shared_id,    instr(l3.shared_id, '.') + 1), 0,
         instr(substr(l3.shared_id,    instr(l3.shared_id, '.') + 1), '.')) AS INTEGER) l2id2,
   cast(substr(substr(l3.shared_id,    instr(l3.shared_id, '.') + 1),
         instr(substr(l3.shared_id,    instr(l3.shared_id, '.') + 1), '.') + 1) AS INTEGER) l3id2,
   0 l4id2
 FROM (
     SELECT AutoId, L2id, json_extract(Options, '$.SharedClips[0]') shared_id
     FROM L3Media
     WHERE MediaType IN ({s})
       AND Options is not null
   ) l3
   INNER JOIN
     l2media l2 ON l3.l2id = l2.AutoId
   INNER JOIN
     l1media l1 ON l2.l1id = l1.AutoId
   WHERE l3.shared_id is not null";

        // The whole table is read in one query, not batched, because the ancestor filter below
        // runs in memory.
        List<Tuple<DatabaseId, DatabaseId>> shareableIdsAndSharedIds =
          SelectValue<Tuple<DatabaseId, DatabaseId>>(txn, queryShareableNoteClip, TryGetTwoMediaDatabaseIds, false, token)
            .WhereNotNull().ToList();

        // BinarySearch needs a list sorted with the same default comparer it uses, which OrderBy
        // here provides.
        var sortedAncestorsIds = ancestorIds.OrderBy(i => i).ToList();

        // A pair is kept when any ancestor of the shared id is in the given set; the sharing
        // record's id (Item1) is collected.
        var shareableNoteClipIds = shareableIdsAndSharedIds
          .Where(i => i.Item2.Ancestors.Any(a => sortedAncestorsIds.BinarySearch(a) >= 0))
          .Select(i => i.Item1).ToList();

        List<DatabaseId> intermediates = new List<DatabaseId>();
        // The collected ids are passed to FillIntermediateIds with depth 3 and false, and it fills
        // intermediates.
        FillIntermediateIds(shareableNoteClipIds, intermediates, 3, false);

        return ReadOnlyArray.AsReadOnlyArray(intermediates);
      }
      catch (Exception e)
      {
        HandleError(e, null, txn.IsRetryAllowed);

        throw;
      }
    }

    /// <summary>
    /// Sums, per highlighter, the count and total duration of Limits rows on designations used as
    /// sources by L2 scenes under the given scripts or scenes.
    /// </summary>
    public IReadOnlyArray<IDesignationSummary> SelectDesignationSummaries(ITransaction txn, IReadOnlyArray<DatabaseId> scriptOrSceneIds, CancellationToken token = default)
    {
      try
      {
        List<DesignationSummary> results = new List<DesignationSummary>();
        // TryGetNumber stores values as doubles, so the ids are cast back to int when the filter
        // is built.
        List<double> l3Ids = new List<double>();

        foreach(var ids in scriptOrSceneIds.Batch(MaxInArgumentCount))
        {
          // A batch for which no where clause can be built is skipped, and it adds no designation
          // ids.
          if(TryGetWhereClauseForScriptOrScene(
            "l1Id", "AutoId", ids, out string thenConditional))
          {
            // Appending ".0.0.0" makes missing parts read as zero. "3.8.15" gives "15", while
            // "3.8" becomes "3.8.0.0.0" and gives 0. DISTINCT removes repeats only within one
            // batch.
            string query =
              @$" SELECT DISTINCT
       cast(substr(substr(substr(l2.s, instr(l2.s, '.') + 1),
                    instr(substr(l2.s, instr(l2.s, '.') + 1), '.') + 1), 0,
             instr(substr(substr(l2.s, instr(l2.s, '.') + 1),
                    instr(substr(l2.s, instr(l2.s, '.') + 1), '.') + 1), '.')) as integer) l3id
     FROM (
       SELECT
         SourceId || '.0.0.0' s,
         cast(substr(SourceId, 0, instr(SourceId, '.')) as integer) l1id
       FROM
         L2Media
       WHERE
         MediaType IN ({(int)MediaType.MediaScene + "," + (int)MediaType.DesignationScene + "," + (int)MediaType.TimelineScene})
         AND ({thenConditional})
         AND SourceType = {(int)MediaType.Designation}
         AND SourceId is not null
     ) l2";

            // This overload appends the parsed values to l3Ids, so the ids from all batches pile
            // up in one list.
            SelectValue(txn, query, TryGetNumber, l3Ids, token);
          }
        }

        // The designations of all batches are summed in one query, so each highlighter gives one
        // row, and a designation reached from several batches is counted once; no designations
        // give the filter "0=1" and no rows.
        string summaryQuery =
          @$" SELECT
   HighlighterId, count(1), sum(Stop - Start) Duration
 FROM
   Limits
 WHERE
   {Expr.FilterNumericEqualsAny("L3Id", l3Ids.Select(i => (int)i).ToList())}
 GROUP BY
   HighlighterId";

        SelectValue(txn, summaryQuery, TryGetDesignationSummary, results, token);

        // Sorting uses DesignationSummary's own ordering.
        results.Sort();

        return results.AsReadOnlyArray();
      }
      catch (Exception e)
      {
        HandleError(e, null, txn.IsRetryAllowed);

        throw;
      }
    }

    public IReadOnlyArray<ISegmentSummary> SelectSegmentSummaries(ITransaction txn,
      IReadOnlyArray<DatabaseId> keys, CancellationToken token = default)
    {
      // An empty key list returns at once, without touching the database.
      if (keys.Count == 0) return ReadOnlyArray<ISegmentSummary>.Empty;

      try
      {
        List<ISegmentSummary> results = new List<ISegmentSummary>();

        // Script and scene keys are summarized per scene. A key matching both this test and the
        // audiovisual test below lands in both calls, and a key matching neither is ignored.
        var scriptIds = keys.Where(k => k.IsScript() || k.IsScene()).ToReadOnly();

        if (scriptIds.Count > 0)
        {
          var sumsByScene =
            SelectSegmentSummariesByScene(txn, scriptIds, token);

          results.AddRange(sumsByScene);
        }

        // Only the primary key is passed, since the audiovisual query filters on l1 AutoId.
        var avIds = keys.Where(k => k.Is<IAudiovisualRecord>())
          .Select(k => k.PrimaryKey).ToReadOnly();

        if (avIds.Count > 0)
        {
          var sumsByAv =
            SelectSegmentSummariesByAudiovisual(txn, avIds, token);

          results.AddRange(sumsByAv);
        }

        // Scene summaries come first, then audiovisual ones; the combined list is not sorted
        // again.
        return results.AsReadOnlyArray();
      }
      catch (Exception e)
      {
        HandleError(e, null, txn.IsRetryAllowed);

        throw;
      }
    }

    public IReadOnlyArray<string> SelectPaths(ITransaction txn,
      IReadOnlyArray<DatabaseId> ids, ICasePaths casePaths,
      CancellationToken token = default)
    {
      // No ids give an empty result without running a query.
      if (ids.Count == 0) return ReadOnlyArray<string>.Empty;

      try
      {
        List<string> results = new List<string>();

        foreach (var idsSubset in ids.Batch(MaxInArgumentCount))
        {
          // The ids of one batch are split by type, each non-empty group adds one SELECT, and the
          // SELECTs are joined into a single query.
          List<string> queries = new List<string>();
          var docIds = idsSubset.Where(i => i.Is<Document>()).ToReadOnly();
          var pageIds = idsSubset.Where(i => i.Is<Page>()).ToReadOnly();
          var segIds = idsSubset.Where(i => i.Is<AudiovisualSegment>())
            .ToReadOnly();
          var annotationIds = idsSubset.Where(i => i.Is<IAnnotationRecord>())
            .ToReadOnly();
          var transcriptIds = idsSubset.Where(i => i.Is<Transcript>())
            .ToReadOnly();

          // These default relative folder names prefix each path built in SQL. After the query
          // they are matched and replaced with the case's absolute folders.
          string docFolder = CaseFolder.Documents.GetDefaultRelativeFolderPath();
          string avFolder = CaseFolder.Audiovisuals.GetDefaultRelativeFolderPath();
          string noteFolder = CaseFolder.Treatments.GetDefaultRelativeFolderPath();
          string transFolder = CaseFolder.Transcripts.GetDefaultRelativeFolderPath();

          if (docIds.Count > 0)
          {
            string commaSeparatedIds = String.Join(",", docIds.Select(i => i.PrimaryKey));
            int l1 = (int)MediaType.Document;

            queries.Add(
@$"SELECT
  '{docFolder}/' || iif (RelativePath is not null and RelativePath <> '', 
  RelativePath || '/' || Filename, Filename) RelativePath
FROM
  l1Media 
WHERE
  MediaType = {l1} 
  AND AutoId IN ({commaSeparatedIds}) 
  AND filename is not null 
  AND filename <> ''");
          }
          if (pageIds.Count > 0)
          {
            string commaSeparatedIds = String.Join(",", pageIds.Select(i => i.PrimaryKey));
            int l2 = (int)MediaType.Page;

            // Page filenames starting with ':' are excluded.
            queries.Add(
@$"SELECT 
  '{docFolder}/' || iif (RelativePath is not null and RelativePath <> '', 
  RelativePath || '/' || Filename, Filename) RelativePath
FROM
  l2Media 
WHERE
  MediaType = {l2} 
  AND AutoId IN ({commaSeparatedIds}) 
  AND filename is not null 
  AND filename<> '' 
  AND instr(Filename, ':') <> 1");
          }
          if (segIds.Count > 0)
          {
            string commaSeparatedIds = String.Join(",", segIds.Select(i => i.PrimaryKey));
            int l2 = (int)MediaType.Clip;

            // Clip rows whose filename equals Constants.FilenameNoSync are excluded. This group,
            // unlike the others, does not test for an empty filename.
            queries.Add(
@$"SELECT
  '{avFolder}/' || iif (RelativePath is not null and RelativePath <> '', RelativePath || '/' || Filename, Filename) RelativePath
FROM
  l2Media 
WHERE
  MediaType = {l2} 
  AND AutoId IN ({commaSeparatedIds}) 
  AND filename is not null and filename <> '{Constants.FilenameNoSync}'");
          }
          if (annotationIds.Count > 0)
          {
            string commaSeparatedIds = String.Join(",", annotationIds.Select(i => i.PrimaryKey));
            string l3 = string.Join(",", (int)MediaType.Treatment, (int)MediaType.Clip);

            // Annotation files sit under the notes folder in one folder for the parent's L1id and
            // one for its L2 AutoId.
            queries.Add(
@$"SELECT
  '{noteFolder}/' || l2.L1id || '/' || l2.AutoId || '/' || l3.Filename RelativePath
FROM
  l3Media l3 
INNER JOIN 
  l2Media l2 ON l2.AutoId = l3.L2Id
WHERE 
  l3.MediaType IN ({l3}) 
  AND l3.AutoId IN ({commaSeparatedIds}) 
  AND l3.filename is not null 
  AND l3.filename<> ''");
          }
          if (transcriptIds.Count > 0)
          {
            string commaSeparatedIds = String.Join(",", transcriptIds.Select(i => i.PrimaryKey));
            
            // substr from 0 with length length-3 keeps all but the last four characters.
            // "depo.txt" (8) gives "depo", so the path becomes folder + "/depo (12)/depo.txt" for
            // L1Id 12.
            queries.Add(
@$"SELECT
  '{transFolder}/' || substr(filename, 0, length(filename)-3) || ' (' || L1Id || ')/' || filename RelativePath
FROM
  Transcripts where AutoId IN ({commaSeparatedIds}) 
  AND filename is not null 
  AND filename<> ''");
          }

          if (queries.Count == 0)
            continue;

          // UNION ALL keeps duplicate rows, and these are removed after sorting.
          string fullQuery = String.Join(" UNION ALL ", queries);

          var relativePaths = SelectValue<string>(txn, fullQuery, TryGetString, false, token).WhereNotNull().ToList();
          relativePaths.Sort();
          relativePaths.Dedupe();

          string caseDocFolder = casePaths.GetAbsoluteFolderPath(CaseFolder.Documents);
          string caseAvFolder = casePaths.GetAbsoluteFolderPath(CaseFolder.Audiovisuals);
          string caseNoteFolder = casePaths.GetAbsoluteFolderPath(CaseFolder.Treatments);
          string caseTransFolder = casePaths.GetAbsoluteFolderPath(CaseFolder.Transcripts);

          // The folder prefixes are tested in order: documents, audiovisuals, notes, transcripts.
          // The first match wins, and a path matching none stays relative.
          for (int i = 0; i < relativePaths.Count; ++i)
          {
            string path = relativePaths[i];

            if (path.StartsWith(docFolder))
              relativePaths[i] = string.Concat(caseDocFolder, path.Substring(docFolder.Length));
            else if (path.StartsWith(avFolder))
              relativePaths[i] = string.Concat(caseAvFolder, path.Substring(avFolder.Length));
            else if (path.StartsWith(noteFolder))
              relativePaths[i] = string.Concat(caseNoteFolder, path.Substring(noteFolder.Length));
            else if (path.StartsWith(transFolder))
              relativePaths[i] = string.Concat(caseTransFolder, path.Substring(transFolder.Length));
          }

          results.AddRange(relativePaths);
        }
        
        // Sorted and deduped again because the same file can come back from different batches.
        results.Sort();
        results.Dedupe();

        return results.AsReadOnlyArray();
      }
      catch (Exception e)
      {
        HandleError(e, null, txn.IsRetryAllowed);

        throw;
      }
    }

    public IReadOnlyArray<DatabaseId> SelectNotebookKeys(ITransaction txn, IReadOnlyArray<int> ids,
      CancellationToken token = default)
    {
      try
      {
        // Starts with a depth limit of 4 and doubles it (8, 16, …) as long as any returned key has
        // exactly maxGen parts. Each retry reruns the full query for all ids.
        int maxGen = 4;
        var results = SelectNotebookKeys(txn, ids, maxGen, token);

        while (results.Any(n => n.Count == maxGen))
        {
          //Keys that reach the depth limit may be cut short, so try again with a higher max
          maxGen *= 2;
          results = SelectNotebookKeys(txn, ids, maxGen, token);
        }

        return results;
      }
      catch (Exception e)
      {
        HandleError(e, null, txn.IsRetryAllowed);

        throw;
      }
    }

    public IReadOnlyArray<ISegmentSummary> SelectSegmentSummariesByAudiovisual(ITransaction txn,
      IReadOnlyArray<int> avIds, CancellationToken token = default)
    {
      try
      {
        // No empty check here; if avIds is empty, the batch loop runs no queries and the sorted
        // list stays empty.
        List<SegmentSummary> results = new List<SegmentSummary>();

        foreach(var ids  in  avIds.Batch(MaxInArgumentCount))
        {
          // Only Limits rows with L3Id = 0, tied directly to the segment and not to a designation,
          // are joined. A segment with several such rows gives several summaries, each with
          // duration Stop - Start.
          string query =
            @$"SELECT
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
FROM
  L2Media l2
INNER JOIN
  L1Media l1 on l1.AutoId = l2.l1id
INNER JOIN
  Limits lim on lim.l2Id = l2.AutoId AND lim.L3Id = 0
WHERE
  L2.MediaType IN ({(int)MediaType.AudiovisualSegment + "," + (int)MediaType.DepositionSegment})
  AND l1.AutoId IN ({string.Join(",", ids)})";

          // Rows from every batch are appended to one list and sorted once after the loop.
          SelectValue(txn, query, TryGetSegmentSummary, results, token);
        }

        results.Sort();

        return results.AsReadOnlyArray();
      }
      catch (Exception e)
      {
        HandleError(e, null, txn.IsRetryAllowed);

        throw;
      }
    }
  }
}
