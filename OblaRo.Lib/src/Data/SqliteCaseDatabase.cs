/*
 * Reads and maintains case records in a SQLite store, built on a base database class that supplies
 * connections, batch limits, row readers and error handling. Select collects the requested ids and
 * their ancestors, loads them in batches, links associated records, and returns the matches in the
 * order the keys were asked for. SelectDuration, SelectAttachmentIds and SelectIdsHavingAttachment
 * split a mixed id list by record kind and merge the results of kind-specific queries, while
 * SelectIds and SelectDescendantIds choose a query from a record source's type. UpdateChildCounts
 * recounts stored child totals and stamps only the parents whose total changed. Most public
 * methods pass failures to HandleError with the transaction's retry flag and then rethrow.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.IdentityModel.JsonWebTokens;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading;

namespace OblaRo.Data
{
  [ServiceRegistration(
     ServiceInstanceScope.InstancePerDependency,
    typeof(ISqliteCaseDatabase)
  )]
  public partial class SqliteCaseDatabase
    : SqliteDatabase
    , ISqliteCaseDatabase
  {
    #region Fields
    private DataRecordAdapter _previousMediaAdapter;
    private DataRecordAdapter _previousNotebookWithAttachmentAdapter;
    private DataRecordAdapter _previousAttachmentL1Adapter;
    private DataRecordAdapter _previousAttachmentL2Adapter;
    private DataRecordAdapter _previousAttachmentL3Adapter;
    #endregion

    #region Constructors
    /// <summary>
    /// Adds no state of its own. Path, settings and data context go straight to the base class.
    /// </summary>
    public SqliteCaseDatabase(string path,
                              DatabaseSettings settings,
                              IDataContext dataContext)
      : base(path, settings, dataContext)
    {
    }
    #endregion

    #region Methods
    /// <summary>
    /// Returns at most one record per distinct requested key, ordered by where each key first
    /// appears in keys. Keys with no loadable record are logged and left out rather than returned
    /// as null.
    /// </summary>
    public IReadOnlyArray<IRecord> Select(
      ITransaction txn,
      IReadOnlyArray<DatabaseId> keys,
      CancellationToken token = default)
    {
      if (keys.Count == 0)
      {
        return ReadOnlyArray<IRecord>.Empty;
      }

      token.ThrowIfCancellationRequested();

      // Numbers the distinct keys densely, so each one owns a slot in the matched array. For
      // example, keys [7, 3, 7, 5] give {7:0, 3:1, 5:2}, and matched then has length 3.
      var lookup = keys
        .Distinct()
        .Select((DatabaseId k, int i) => (Key: k, Index: i))
        .ToDictionary(i => i.Key, i => i.Index);

      // The two-character Location prefix is the dictionary key, so the six sources must differ in
      // their first two characters. Otherwise ToDictionary throws, and any Location shorter than
      // two characters makes the range throw.
      static string locationPrefix(IRecordSource rs)
        => rs.Location[0..2];

      var locationColumn = "__RSLoc";
      var sources = new IRecordSource[]
      {
        DataContext.RecordSources.L1Media,
        DataContext.RecordSources.L2Media,
        DataContext.RecordSources.L3Media,
        DataContext.RecordSources.L4Media,
        DataContext.RecordSources.Limits,
        DataContext.RecordSources.Transcripts
      }
      .ToDictionary(s => s.Location[0..2]);

      var recordSource = DataContext.RecordSources.L1Media;

      // Works on a copy so the caller's array is not changed. Any ids FillAncestorIds adds are
      // loaded with the rest, but the final pass returns only records whose id is in lookup.
      var qualifiedKeys = keys.ToList();

      qualifiedKeys.Sort();
      qualifiedKeys.Dedupe();
      FillAncestorIds(qualifiedKeys);

      qualifiedKeys
        .GroupBy(k => sources[locationPrefix(DataContext.RecordSources.GetSource(k.RecordType))])
        .ToReadOnlyDictionary();

      var records = new List<IRecord>();

      // Each batch holds at most MaxInArgumentCount keys and becomes one bulk SELECT whose source
      // column is named by locationColumn. SelectValue appends every row that TryGetFiledValue
      // reads to the shared records list.
      foreach (var batch in qualifiedKeys.Batch(MaxInArgumentCount))
      {
        var strBuilder = CreateBulkSelectSql(batch, locationColumn);
        SelectValue(txn, strBuilder, TryGetFiledValue, records, token);
      }

      // Equivalent records are collapsed before AssignAssociatedRecords links them. That linking
      // happens before the loop below, which checks each record's parent state.
      records.DedupeByEquivalence();

      AssignAssociatedRecords(records, token);

      IRecord[] matched = new IRecord[lookup.Keys.Count];
      int count = 0;

      foreach (var record in records)
      {
        token.ThrowIfCancellationRequested();

        // A child that needs a parent but has none after linking is dropped and counts as not
        // retrieved.
        if (record is IChildRecord childRecord
          && childRecord.IsParentRequired
          && !record.HasParent)
        {
          continue;
        }

        // The first record to reach a slot keeps it. Later records with the same id only log a
        // warning.
        if (lookup.TryGetValue(record.DatabaseId, out var index))
        {
          if (matched[index] == null)
          {
            matched[index] = record;
            count++;
          }
          else
          {
            Log.Warning("Record already populated at index.", LogAspect.IO_Database);
          }
        }
      }

      // For example, with 3 distinct keys and 2 filled slots, the warning reports 1 record not
      // retrieved.
      if (count < matched.Length)
      {
        var remainingCount = matched.Length - count;
        Log.Warning(
          $"Failed to retrieve {remainingCount} records.", LogAspect.IO_Database);
      }

      // Unfilled slots are removed and the order of the filled ones is kept, so the result can be
      // shorter than the number of distinct keys.
      return matched.WhereNotNull().ToReadOnly();
    }

    /// <summary>
    /// Adds up three separate totals: audiovisual roots, segments or clips, and scripts or scenes.
    /// Notebook keys add nothing themselves, but their attachments are sorted into the same three
    /// groups. An empty key list returns zero without touching the database.
    /// </summary>
    public TimeSpan SelectDuration(
      ITransaction txn,
      IReadOnlyArray<DatabaseId> keys,
      CancellationToken token = default)
    {
      if (keys.Count == 0)
      {
        return TimeSpan.Zero;
      }

      try
      {
        var avKeys = keys.Where(k => k.Is<IAudiovisualRecord>()).ToReadOnly();
        // A segment or clip whose root is also among the audiovisual keys is left out, so its time
        // is counted only through that root.
        var segmentAndClipKeys = keys
          .Where(k => (k.Is<ISegmentRecord>() || k.Is<IClipRecord>())
            && !avKeys.Contains(k.FindRoot()))
          .ToReadOnly();
        var sceneKeys = keys.Where(k => k.IsScript() || k.IsScene()).ToReadOnly();

        var attachmentKeys = keys.Where(k => k.IsNotebook()).ToReadOnly();
        var attachments = SelectAttachmentIds(txn, attachmentKeys, token);

        if (attachments.Count > 0)
        {
          var attachmentIds = attachments.SelectToReadOnly(k => k.DatabaseId);

          avKeys = avKeys.Concat(attachmentIds.Where(k => k.Is<IAudiovisualRecord>())).ToReadOnly();
          // This filter runs after avKeys has been extended with attachments, so a segment is also
          // skipped when its root arrived as an attachment.
          segmentAndClipKeys = segmentAndClipKeys
            .Concat(attachmentIds.Where(k => (k.Is<ISegmentRecord>() || k.Is<IClipRecord>())
              && !avKeys.Contains(k.FindRoot())))
              .ToReadOnly();
          sceneKeys = sceneKeys.Concat(attachmentIds.Where(k => k.IsScript() || k.IsScene())).ToReadOnly();
        }

        var duration = TimeSpan.Zero;

        if (avKeys.Count > 0)
        {
          var mediaIds = avKeys.SelectToReadOnly(k => k.PrimaryKey);
          var descendants = SelectDescendantIds(txn, DataContext.RecordSources.L1Media, mediaIds, token)
            .Where(k => k.Count == 2)
            .ToReadOnly();

          duration = duration.Add(SelectAudiovisualDuration(txn, descendants, token));
        }

        if (segmentAndClipKeys.Count > 0)
        {
          duration = duration.Add(SelectAudiovisualDuration(txn, segmentAndClipKeys, token));
        }

        if (sceneKeys.Count > 0)
        {
          duration = duration.Add(SelectSceneDuration(txn, sceneKeys, token));
        }

        return duration;
      }
      catch (Exception ex)
      {
        // HandleError does not end the failure. The original exception is always rethrown
        // afterwards.
        HandleError(ex, null, txn.IsRetryAllowed);
        throw;
      }
    }

    /// <summary>
    /// Tests the source's record type against L1, L2, L3 and then Notebook, and the first
    /// assignable match decides the query. Any other source type, including L4 media, gets an empty
    /// result.
    /// </summary>
    public IReadOnlyArray<DatabaseId> SelectDescendantIds(
      ITransaction txn,
      IRecordSource source,
      IReadOnlyArray<int> keys,
      CancellationToken token = default)
    {
      try
      {
        var type = source.RecordType;

        if (typeof(IL1Media).IsAssignableFrom(type))
        {
          return SelectL1MediaDescendantKeys(txn, keys, token);
        }
        else if (typeof(IL2Media).IsAssignableFrom(type))
        {
          return SelectL2MediaDescendantKeys(txn, keys, token);
        }
        else if (typeof(IL3Media).IsAssignableFrom(type))
        {
          return SelectL3MediaDescendantKeys(txn, keys, token);
        }
        else if (typeof(Notebook).IsAssignableFrom(type))
        {
          return SelectNotebookDescendantKeys(txn, keys, token);
        }

        return ReadOnlyArray<DatabaseId>.Empty;
      }
      catch (Exception ex)
      {
        HandleError(ex, null, txn.IsRetryAllowed);
        throw;
      }
    }

    /// <summary>
    /// Dispatches in the same order as SelectDescendantIds, with an added L4 branch. An unmatched
    /// source type returns an empty array.
    /// </summary>
    public IReadOnlyArray<DatabaseId> SelectIds(
      ITransaction txn,
      IRecordSource source,
      IReadOnlyArray<int> keys,
      CancellationToken token = default)
    {
      try
      {
        var type = source.RecordType;

        if (typeof(IL1Media).IsAssignableFrom(type))
        {
          return SelectL1MediaKeys(txn, keys, token);
        }
        else if (typeof(IL2Media).IsAssignableFrom(type))
        {
          return SelectL2MediaKeys(txn, keys, token);
        }
        else if (typeof(IL3Media).IsAssignableFrom(type))
        {
          return SelectL3MediaKeys(txn, keys, token);
        }
        else if (typeof(IL4Media).IsAssignableFrom(type))
        {
          return SelectL4MediaKeys(txn, keys, token);
        }
        else if (typeof(Notebook).IsAssignableFrom(type))
        {
          return SelectNotebookKeys(txn, keys, token);
        }

        return ReadOnlyArray<DatabaseId>.Empty;
      }
      catch (Exception ex)
      {
        HandleError(ex, null, txn.IsRetryAllowed);
        throw;
      }
    }

    /// <summary>
    /// Runs up to three lookups (scripts or scenes, link media, notebooks) and appends their
    /// results in that order. The results are not deduplicated, so an attachment reached through
    /// two owners can appear twice.
    /// </summary>
    public IReadOnlyArray<MediaDatabaseKey> SelectAttachmentIds(
      ITransaction txn,
      IReadOnlyArray<DatabaseId> keys,
      CancellationToken token = default)
    {
      if (keys.Count == 0)
      {
        return ReadOnlyArray<MediaDatabaseKey>.Empty;
      }

      try
      {
        var attachmentIds = new List<MediaDatabaseKey>();

        var scriptOrSceneKeys = keys.Where(k => k.IsScript() || k.IsScene()).ToReadOnly();

        if (scriptOrSceneKeys.Count > 0)
        {
          var sceneAttachments = SelectSceneAttachmentIds(txn, scriptOrSceneKeys, token);

          attachmentIds.AddRange(sceneAttachments);
        }

        // Link media and notebooks pass only their integer PrimaryKey, while the script and scene
        // lookup receives the full ids.
        var linkIds = keys.Where(k => k.IsMedia(MediaType.Link)).Select(k => k.PrimaryKey).ToReadOnly();

        if (linkIds.Count > 0)
        {
          var linkAttachments = SelectLinkAttachmentIds(txn, linkIds, token);

          attachmentIds.AddRange(linkAttachments);
        }

        var notebookKeys = keys.Where(k => k.IsNotebook()).Select(k => k.PrimaryKey).ToReadOnly();

        if (notebookKeys.Count > 0)
        {
          var notebookAttachments = SelectNotebookAttachmentIds(txn, notebookKeys, token);

          attachmentIds.AddRange(notebookAttachments);
        }

        return attachmentIds.AsReadOnlyArray();
      }
      catch (Exception ex)
      {
        HandleError(ex, null, txn.IsRetryAllowed);
        throw;
      }
    }

    /// <summary>
    /// Recomputes the Children column of each listed parent from the child source's rows. It
    /// returns the parents whose stored value changed and stamps ModifiedOn and ModifiedBy on those
    /// rows. A source with no child source, or an empty key list, returns empty before any SQL
    /// runs.
    /// </summary>
    public IReadOnlyArray<int> UpdateChildCounts(
      ITransaction txn,
      IRecordSource source,
      IReadOnlyArray<int> parentPrimaryKeys,
      CancellationToken token = default)
    {
      token.ThrowIfCancellationRequested();

      var childSource = DataContext.RecordSources.GetChildSource(source);

      if (childSource == null || parentPrimaryKeys.Count == 0)
      {
        return ReadOnlyArray<int>.Empty;
      }

      try
      {
        var parentKeyField = childSource.FieldInfo.ParentForeignKeyField.Name;
        var primaryKeyField = source.FieldInfo.PrimaryKeyField.Name;
        var childLocation = childSource.Location;
        var parentLocation = source.Location;

        GetDb(txn, out var dbConn, out var dbTxn);

        using var command = dbConn.CreateCommand();
        command.Transaction = dbTxn;

        // Create record of initial values.
        var updated = new Dictionary<int, int>();

        // parentPrimaryKeys must be distinct, because Dictionary.Add throws on a repeated key.
        foreach (var pk in parentPrimaryKeys)
        {
          updated.Add(pk, 0);
        }

        foreach (var keys in parentPrimaryKeys.Batch(MaxInArgumentCount))
        {
          // Keys are integers, so the joined IN list holds only numbers and commas.
          var keyList = String.Join(",", keys);
          var sql = $@"SELECT {primaryKeyField}, Children
FROM {parentLocation}
WHERE {primaryKeyField} IN ({keyList})";

          command.CommandText = sql;

          using (var dataReader = command.ExecuteReader())
          {
            while (dataReader.Read())
            {
              if (TryGetCountByKey(dataReader, out var values))
              {
                // Adds the stored Children value to the starting 0, which leaves the old count for
                // each parent.
                updated[values.Item1] += values.Item2;
              }
            }
          }

          sql = $@"UPDATE {parentLocation}
SET Children = (
  SELECT COUNT(*)
  FROM {childLocation} c
  WHERE c.{parentKeyField} = {parentLocation}.{primaryKeyField}
)
WHERE {primaryKeyField} IN ({keyList})";

          command.CommandText = sql;

          // SQLite counts rows matched by the UPDATE even when the value stays the same, so the
          // reread below runs whenever any listed parent exists.
          var modifiedCount = command.ExecuteNonQuery();

          if (modifiedCount > 0)
          {
            sql = $@"SELECT
  {primaryKeyField}, 
  Children
FROM
  {parentLocation}
WHERE
  {primaryKeyField} IN ({keyList})";

            command.CommandText = sql;

            using var dateTimeReader = command.ExecuteReader();

            // For example, parent 12 stored 3 and recounts to 3, so it is removed. Parent 15
            // stored 2 and recounts to 4, so it stays in updated.
            while (dateTimeReader.Read())
            {
              // Drop records whose count did not change.
              if (TryGetCountByKey(dateTimeReader, out var values)
                && updated.TryGetValue(values.Item1, out var value)
                && (value == values.Item2))
              {
                updated.Remove(values.Item1);
              }
            }
          }
        }

        var modifiedKeys = updated.Keys.ToReadOnly();

        // Both parameters are bound once and reused for every batch, so all stamped rows share one
        // UTC timestamp and user id.
        command.Parameters.Clear();
        command.Parameters.Add(CreateParameter("@ModifiedOn", new DataValue(DateTime.UtcNow)));
        command.Parameters.Add(CreateParameter("@ModifiedBy", new DataValue(txn.UserId)));

        foreach (var keys in modifiedKeys.Batch(MaxInArgumentCount))
        {
          var keyList = String.Join(",", keys);
          var sql = $@"UPDATE 
  {parentLocation}
SET
  ModifiedOn=@ModifiedOn, 
  ModifiedBy=@ModifiedBy
WHERE 
  {primaryKeyField} IN ({keyList})";

          command.CommandText = sql;

          command.ExecuteNonQuery();
        }

        return modifiedKeys;
      }
      catch (Exception ex)
      {
        HandleError(ex, null, txn.IsRetryAllowed, log: true);
        throw;
      }
    }

    /// <summary>
    /// Only media ids are used as attachments. Notebooks are then searched with those ids plus the
    /// media found to hold them, so a notebook holding either one is returned. The result lists
    /// media results first, then notebook results.
    /// </summary>
    public IReadOnlyArray<DatabaseId> SelectIdsHavingAttachment(
      ITransaction txn,
      IReadOnlyArray<DatabaseId> attachmentIds,
      bool includeAttachmentDescendants = false,
      CancellationToken token = default)
    {
      try
      {
        var mediaAttachments = attachmentIds.Where(a => a.IsMedia()).ToReadOnly();
        var mediaResults = SelectMediaKeysHavingAttachment(txn,
          mediaAttachments, includeAttachmentDescendants, token);
        var fullAttachments = mediaAttachments.Concat(mediaResults).ToReadOnly();

        var notebookResults = SelectNotebookKeysHavingAttachment(txn,
          fullAttachments, includeAttachmentDescendants, token);

        return mediaResults.Concat(notebookResults).ToReadOnly();
      }
      catch (Exception ex)
      {
        HandleError(ex, null, txn.IsRetryAllowed);
        throw;
      }
    }

    /// <summary>
    /// Counts the media having L1-media as an ancestor.
    /// </summary>
    public Dictionary<MediaType, int> SelectDescendantCounts(ITransaction txn,
      MediaType l1MediaType, IReadOnlyArray<int> keys, CancellationToken token = default)
    {
      // The media type is checked before the empty-key shortcut, so a non-L1 type throws even when
      // keys is empty.
      if (!l1MediaType.IsL1MediaType())
      {
        throw new ArgumentException("Media must be of L1 type.");
      }

      var result = new Dictionary<MediaType, int>();

      if (keys.Count == 0)
      {
        return result;
      }

      try
      {
        // Both clause lists split the same keys into parts and are read by one shared index, so
        // their counts must match, which Guard enforces.
        var queryWhereClauses = GetWhereClausesForIntegerInAny("l1.AutoId", keys);
        var descendantWhereClauses = GetWhereClausesForIntegerInAny("l2.L1Id", keys);
        Guard.IsTrue(queryWhereClauses.Count == descendantWhereClauses.Count,
          "areCountsEqual");
        var wherePartCount = queryWhereClauses.Count;

        var l2MediaType = l1MediaType.GetL2MediaType();
        var l3MediaType = l1MediaType.GetL3MediaType();
        var l4MediaType = l1MediaType.GetL4MediaType();
        var l4SqlPart = String.Empty;

        // An L4 row is added only when the L4 type is Link. For other L1 types the result has no
        // L4 entry.
        if (l4MediaType == MediaType.Link)
        {
          l4SqlPart = $@"UNION ALL 
  SELECT {(int)l4MediaType} mediaType, sum(children) from l3";
        }

        for (int wherePartIdx = 0; wherePartIdx < wherePartCount; wherePartIdx++)
        {
          // The query works per part. The L1 count is the number of matching L1 rows, and the L2
          // count is the sum of their Children. The l3 set joins L2 rows under those L1 ids to
          // their L3 rows, so the L3 count is the number of those rows, and the optional L4 count
          // sums their Children.
          var sql = $@"WITH l1 as (
  SELECT
    Children
  FROM
    L1media l1
  WHERE
    {queryWhereClauses[wherePartIdx]}
),
l3 as (
  SELECT 
    l3.l2id, l3.Children 
  FROM 
    L2media l2
  INNER JOIN L3media l3
    ON l3.l2id = l2.autoId
  WHERE
    {descendantWhereClauses[wherePartIdx]}
)
SELECT {(int)l1MediaType} mediatype, count(*) count from l1 
UNION ALL
SELECT {(int)l2MediaType} mediatype, sum(children) count from l1
UNION ALL 
select {(int)l3MediaType} mediaType, count(l2id) from l3 
{l4SqlPart}";

          var queryResults = SelectValue<Tuple<int, int>>(txn, sql, TryGetCountByKey, false, token);

          // Totals are added across parts. For example, L1 counts of 100 and 40 from two parts
          // give 140.
          foreach (var pair in queryResults)
          {
            var mediaType = (MediaType)pair.Item1;

            if (!result.ContainsKey(mediaType))
            {
              result.Add(mediaType, pair.Item2);
            }
            else
            {
              result[mediaType] += pair.Item2;
            }
          }
        }

        return result;
      }
      catch (Exception ex)
      {
        HandleError(ex, null, txn.IsRetryAllowed);
        throw;
      }
    }

    /// <summary>
    /// Finds designation L2 rows tied to the given scripts or scenes and splits each row's dotted
    /// SourceId into L1, L2 and L3 ids. For example, "12.34.56" gives 12, 34 and 56. The left join
    /// then yields one id per matching L4 row, or a single row with no L4 id.
    /// </summary>
    public IReadOnlyArray<DatabaseId> SelectDepoDescendantIdsByScene(
      ITransaction txn, IReadOnlyArray<DatabaseId> scriptOrSceneIds,
      CancellationToken token = default)
    {
      try
      {
        var results = new List<DatabaseId>();

        foreach (var keys in scriptOrSceneIds.Batch(MaxInArgumentCount))
        {
          // A batch whose keys produce no where clause is skipped without a query.
          if (TryGetWhereClauseForScriptOrScene("l1Id", "AutoId", keys, out var whereClause))
          {
            var sql = $@" SELECT
   {(int)MediaType.Deposition} l1type,
   t.l1id,
   t.l2id,
   t.l3id,
   l4.AutoId l4id
 FROM (
   SELECT
     SourceId,
            cast(substr(SourceId, 0, instr(SourceId, '.')) as integer) l1id,
     cast(substr(substr(SourceId,    instr(SourceId, '.') + 1), 0, 
           instr(substr(SourceId,    instr(SourceId, '.') + 1), '.')) AS INTEGER) l2id,
     cast(substr(substr(SourceId,    instr(SourceId, '.') + 1), 
           instr(substr(SourceId,    instr(SourceId, '.') + 1), '.') + 1) AS INTEGER) l3id
   FROM
     l2media l2
   WHERE
     ({whereClause})
     AND SourceType = {(int)MediaType.Designation}
 ) t
 LEFT OUTER JOIN
   l4media l4 ON l4.l3id = t.l3id";

            SelectValue(txn, sql, TryGetMediaDatabaseId, results, token);
          }
        }

        // Ensure elements are unique.
        results.Sort();
        // Rows from different batches can repeat, so the result is sorted and then deduplicated,
        // and it is returned in sorted order.
        results.Dedupe();

        return results.AsReadOnlyArray();
      }
      catch (Exception ex)
      {
        HandleError(ex, null, txn.IsRetryAllowed);
        throw;
      }
    }
    #endregion
  }
}
