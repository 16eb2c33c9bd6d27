/*
 * Runs raw SQLite queries over the four media tables, the Limits table and the Notebooks tree, and
 * turns the rows into DatabaseId keys or summed durations. Media queries alias their columns
 * l1type, l1id, l2id, l3id and l4id and feed each row to TryGetMediaDatabaseId. Long id lists are
 * split by MaxInArgumentCount so each batch runs its own query, all adding to one result list
 * inside the caller's transaction. Several queries decode a dotted text reference into three
 * integer ids with substr and instr. Notebook queries unroll the parent chain into a fixed number
 * of self-joins and rerun deeper when that limit may have been hit.
 */
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Models;

namespace OblaRo.Data;

public partial class SqliteCaseDatabase : SqliteDatabase, ISqliteCaseDatabase
{
    #region Data_Integrity_Methods

    /// <summary>
    /// Finds media rows whose dotted SourceId points at an L1, L2 or L3 row that does not exist.
    /// The first branch checks L2 rows of media type 14 or 6 and reports each as its L1 parent's
    /// type plus the L2 id. The second branch checks L4 rows of type 11 and reports the full
    /// four-level key of the L4 row. A reference part equal to zero is skipped, so only positive
    /// ids missing from their table count.
    /// </summary>
    private IReadOnlyArray<DatabaseId> SelectMediaIdsHavingMissingAttachments(
        ITransaction txn,
        CancellationToken token = default)
    {
        // Appending '.0.0.0' ensures every part is followed by a dot, so short values still parse.
        // SQLite substr with start 0 returns one character fewer than the given length, which
        // yields exactly the text before the dot. For '12.34.5' the padded '12.34.5.0.0.0' gives
        // att_l1id 12, att_l2id 34 and att_l3id 5. For '12' it gives 12, 0 and 0, so only the L1
        // reference is checked. In the where clause AND binds tighter than OR, so each line tests
        // one level.
        const string sql = @"SELECT
  scripts.MediaType l1Type,
  s.L1Id l1id,
  s.AutoId l2id,
  0 l3id,
  0 l4id
FROM(
  SELECT *,
                  CAST(substr(SourceId || '.0.0.0', 0, instr(SourceId || '.0.0.0', '.')) AS INTEGER) att_l1id,
           CAST(substr(substr(SourceId || '.0.0.0', instr(SourceId || '.0.0.0', '.') + 1), 0, 
                 instr(substr(SourceId || '.0.0.0', instr(SourceId || '.0.0.0', '.') + 1), '.')) AS INTEGER) att_l2id,
    CAST(substr(substr(substr(SourceId || '.0.0.0', instr(SourceId || '.0.0.0', '.') + 1), 
                 instr(substr(SourceId || '.0.0.0', instr(SourceId || '.0.0.0', '.') + 1), '.') + 1), 0,
          instr(substr(substr(SourceId || '.0.0.0', instr(SourceId || '.0.0.0', '.') + 1), 
                 instr(substr(SourceId || '.0.0.0', instr(SourceId || '.0.0.0', '.') + 1), '.') + 1), '.')) AS INTEGER) att_l3id,
    0 att_l4id
  FROM L2Media
  WHERE MediaType IN(14, 6)
  order by AutoId
) s
INNER JOIN
  L1Media scripts ON scripts.AutoId = s.L1Id
LEFT OUTER JOIN
  L1Media l1 ON l1.AutoId = s.att_l1id AND s.att_l1id > 0
LEFT OUTER JOIN
  L2Media l2 ON l2.AutoId = s.att_l2id AND s.att_l2id > 0
LEFT OUTER JOIN
  L3Media l3 ON l3.AutoId = s.att_l3id AND s.att_l3id > 0
where
  l1.AutoId is null and s.att_l1Id > 0
  OR l2.AutoId is null and s.att_l2Id > 0
  OR l3.AutoId is null and s.att_l3Id > 0
union all
SELECT
  links_l1.MediaType l1Type,
  links_l1.AutoId l1id,
  links_l2.AutoId l2id,
  links_l3.AutoId l3id,
  links_l4.AutoId l4id
FROM(
  SELECT *,
                  CAST(substr(SourceId || '.0.0.0', 0, instr(SourceId || '.0.0.0', '.')) AS INTEGER) att_l1id,
           CAST(substr(substr(SourceId || '.0.0.0',    instr(SourceId || '.0.0.0', '.') + 1), 0, 
                 instr(substr(SourceId || '.0.0.0',    instr(SourceId || '.0.0.0', '.') + 1), '.')) AS INTEGER) att_l2id,
    CAST(substr(substr(substr(SourceId || '.0.0.0',    instr(SourceId || '.0.0.0', '.') + 1), 
                 instr(substr(SourceId || '.0.0.0',    instr(SourceId || '.0.0.0', '.') + 1), '.') + 1), 0, 
          instr(substr(substr(SourceId || '.0.0.0',    instr(SourceId || '.0.0.0', '.') + 1),
                 instr(substr(SourceId || '.0.0.0',    instr(SourceId || '.0.0.0', '.') + 1), '.') + 1), '.')) AS INTEGER) att_l3id,
    0 att_l4id
  FROM L4Media
  WHERE MediaType = 11 AND SourceId IS NOT NULL AND SourceId <> '' AND SourceId <> '0'
  order by AutoId
) links_l4
INNER JOIN
  L3Media links_l3 ON links_l3.AutoId = links_l4.L3Id
INNER JOIN
  L2Media links_l2 ON links_l2.AutoId = links_l3.L2Id
INNER JOIN
  L1Media links_l1 ON links_l1.AutoId = links_l2.L1Id
LEFT OUTER JOIN
  L1Media l1 ON l1.AutoId = links_l4.att_l1id AND links_l4.att_l1id > 0
LEFT OUTER JOIN
  L2Media l2 ON l2.AutoId = links_l4.att_l2id AND links_l4.att_l2id > 0
LEFT OUTER JOIN
  L3Media l3 ON l3.AutoId = links_l4.att_l3id AND links_l4.att_l3id > 0
where
  l1.AutoId is null and links_l4.att_l1Id > 0
  OR l2.AutoId is null and links_l4.att_l2Id > 0
  OR l3.AutoId is null and links_l4.att_l3Id > 0
ORDER BY l1id, l2id, l3id, l4id";

        var results = new List<DatabaseId>();

        SelectValue(txn, sql, TryGetMediaDatabaseId, results, token);

        // Sorted before Dedupe removes repeated keys, so callers get keys in ascending order.
        results.Sort();
        results.Dedupe();

        return results.AsReadOnlyArray();
    }

    /// <summary>
    /// Starts with a join depth of 4. While any returned key has Count equal to that depth, it
    /// reruns with double the depth (4, 8, 16 and so on), because such a key may have been cut off
    /// at the last join.
    /// </summary>
    private IReadOnlyArray<DatabaseId> SelectNotebookIdsHavingMissingAttachments(
        ITransaction txn,
        CancellationToken token = default)
    {
        var maxGen = 4;
        var notebookKeys = SelectNotebookIdsHavingMissingAttachments(txn, maxGen, token);
        while (notebookKeys.Any(n => n.Count == maxGen))
        {
            maxGen *= 2;
            notebookKeys = SelectNotebookIdsHavingMissingAttachments(txn, maxGen, token);
        }
        return notebookKeys;
    }

    /// <summary>
    /// Selects notebooks with Flags equal to 1 whose dotted Name references a missing L1, L2 or L3
    /// media row, each with its chain of ancestors. n1 is the flagged notebook and each n{i} joins
    /// the parent of n{i-1}. A tree deeper than maxGenerations therefore needs a larger value.
    /// </summary>
    private IReadOnlyArray<DatabaseId> SelectNotebookIdsHavingMissingAttachments(
        ITransaction txn,
        int maxGenerations = 10,
        CancellationToken token = default)
    {
        // Clamped to at least 2, so the loop below always adds one parent join and one column.
        maxGenerations = Math.Max(2, maxGenerations);

        var columns = new List<string> { "n1.AutoId n1id" };
        var nsql = new List<string>();
        // With maxGenerations 3 this yields columns n1id, n2id and n3id, and joins n2 on
        // n1.ParentId and n3 on n2.ParentId. LEFT joins keep notebooks whose chain ends early and
        // leave the higher columns null.
        for (var i = 2; i <= maxGenerations; ++i)
        {
            columns.Add($"n{i}.AutoId n{i}id");
            nsql.Add($"LEFT OUTER JOIN Notebooks n{i} on n{i}.AutoId = n{i - 1}.ParentId");
        }

        // Name is decoded like SourceId in the media integrity query. For example '3.8.0' gives
        // att_l1id 3, att_l2id 8 and att_l3id 0, so L3 is not checked.
        var sql = $@"SELECT
  {string.Join(",", columns)}
FROM (
  SELECT AutoId,ParentId,
                  CAST (substr(Name || '.0.0.0', 0, instr(Name || '.0.0.0', '.') ) AS INTEGER) att_l1id,
           CAST (substr(substr(Name || '.0.0.0',    instr(Name || '.0.0.0', '.') + 1), 0, 
                  instr(substr(Name || '.0.0.0',    instr(Name || '.0.0.0', '.') + 1), '.') ) AS INTEGER) att_l2id,
    CAST (substr(substr(substr(Name || '.0.0.0',    instr(Name || '.0.0.0', '.') + 1), 
                  instr(substr(Name || '.0.0.0',    instr(Name || '.0.0.0', '.') + 1), '.') + 1), 0, 
           instr(substr(substr(Name || '.0.0.0',    instr(Name || '.0.0.0', '.') + 1),
                  instr(substr(Name || '.0.0.0',    instr(Name || '.0.0.0', '.') + 1), '.') + 1), '.') ) AS INTEGER) att_l3id,
    0 att_l4id
  FROM Notebooks
    WHERE Flags = 1
  ) n1
  {string.Join(" ", nsql)}
  LEFT OUTER JOIN
    L1Media l1 ON l1.AutoId = n1.att_l1id AND n1.att_l1id > 0
  LEFT OUTER JOIN
    L2Media l2 ON l2.AutoId = n1.att_l2id AND n1.att_l2id > 0
  LEFT OUTER JOIN
    L3Media l3 ON l3.AutoId = n1.att_l3id AND n1.att_l3id > 0
  where
    l1.AutoId is null and n1.att_l1Id > 0
    OR l2.AutoId is null and n1.att_l2Id > 0
    OR l3.AutoId is null and n1.att_l3Id > 0 ";

        var results = new List<DatabaseId>();

        SelectNotebookDatabaseIds(txn, sql, true, results, token);

        results.Sort();
        results.Dedupe();

        return results.AsReadOnlyArray();
    }

    #endregion Data_Integrity_Methods

    #region Duration_Methods

    /// <summary>
    /// Sums the Stop - Start spans from Limits for the given segment and clip keys and returns the
    /// total as seconds in a TimeSpan. Segment keys match Limits on l2id and clip keys on l3id,
    /// using each key's PrimaryKey. Keys that are neither segment nor clip records are ignored.
    /// </summary>
    private TimeSpan SelectAudiovisualDuration(
        ITransaction txn,
        IReadOnlyArray<DatabaseId> segmentOrClipKeys,
        CancellationToken token = default)
    {
        var totalDuration = TimeSpan.Zero;
        var scalars = new List<double>();
        // Each batch holds at most MaxInArgumentCount keys, so neither IN list can grow past that
        // count. One query runs per batch and its sum is added to the total.
        foreach (var keys in segmentOrClipKeys.Batch(MaxInArgumentCount))
        {
            var segKeyIds = keys.Where(k => k.Is<ISegmentRecord>()).Select(k => k.PrimaryKey).ToReadOnly();
            var clipKeyIds = keys.Where(k => k.Is<IClipRecord>()).Select(k => k.PrimaryKey).ToReadOnly();

            // A kind with no keys in the batch gets '-1', so the IN list is never empty. Two
            // segment keys 3 and 5 and no clips give 'l2id IN (3,5)' and 'l3id IN (-1)'.
            var segIds = segKeyIds.Count > 0 ? string.Join(",", segKeyIds) : "-1";
            var clipIds = clipKeyIds.Count > 0 ? string.Join(",", clipKeyIds) : "-1";

            // SUM over no matching rows is NULL in SQLite. The outer sum adds the two branch sums,
            // and it is NULL when neither branch matches.
            var dSql = $@"SELECT
  sum(Duration)
FROM (
  SELECT
    sum(Stop - Start) Duration
  FROM
    Limits
  WHERE
    l2id IN ({segIds})
  UNION ALL
  SELECT
    sum(Stop - Start) Duration
  FROM
    Limits
  WHERE
    l3id IN ({clipIds})
)";
            SelectValue(txn, dSql, TryGetNumber, scalars, token);
            // DefaultIfEmpty(0) makes the batch add zero when no value was read. The list is
            // cleared so the next batch does not count this batch's value again.
            totalDuration += TimeSpan.FromSeconds(scalars.DefaultIfEmpty(0).Sum());
            scalars.Clear();
        }

        return totalDuration;
    }

    /// <summary>
    /// Totals the running time of scenes of type MediaScene, DesignationScene or TimelineScene that
    /// match the given script or scene ids. A scene sourced from a segment kind adds the Limits
    /// spans of the L2 id in its SourceId. A scene sourced from a clip kind adds the spans of the
    /// L3 id. A scene sourced from a Page or Treatment adds its own WaitSeconds.
    /// </summary>
    private TimeSpan SelectSceneDuration(
        ITransaction txn,
        IReadOnlyArray<DatabaseId> scriptOrSceneIds,
        CancellationToken token = default)
    {
        var leftClipTypes = new[] { (int)MediaType.AudiovisualSegment, (int)MediaType.DepositionSegment };
        var rightClipTypes = new[] { (int)MediaType.Clip, (int)MediaType.Designation };
        var leftInsertTypes = new[] { (int)MediaType.Page, (int)MediaType.Treatment };

        var totalDuration = TimeSpan.Zero;
        var scalars = new List<double>();
        foreach (var keys in scriptOrSceneIds.Batch(MaxInArgumentCount))
        {
            // A batch for which TryGetWhereClauseForScriptOrScene gives no clause is skipped and
            // adds nothing.
            if (!TryGetWhereClauseForScriptOrScene("l1Id", "AutoId", keys, out var where))
            {
                continue;
            }

            var spotMediaTypes = new[]
            {
                (int)MediaType.MediaScene,
                (int)MediaType.DesignationScene,
                (int)MediaType.TimelineScene
            };

            // The second SourceId part is the L2 id and the third is the L3 id. For '7.42.9' the
            // padded '7.42.9.0.0.0' gives 42 and 9. Since these ids feed an IN filter, a segment
            // or clip used by several scenes in one batch is counted once. Each page or treatment
            // scene adds its WaitSeconds separately.
            var dSql = $@"SELECT
  sum(duration) Duration
FROM (
  SELECT
    sum(Stop-Start) Duration
  FROM
    Limits where L2Id IN (
      SELECT DISTINCT
        cast(substr(substr(l2.s, instr(l2.s, '.')+1), 0, instr(substr(l2.s, instr(l2.s, '.') + 1), '.')) as integer) l2id
      FROM (
        SELECT
          SourceId || '.0.0.0' s,
          cast(substr(SourceId, 0, instr(SourceId, '.')) as integer) l1id
        FROM
          L2Media
        WHERE
          MediaType IN ({string.Join(",", spotMediaTypes)})
          AND ({where})
          AND SourceType IN ({string.Join(",", leftClipTypes)})
          AND SourceId IS NOT NULL
      ) l2
    )
  UNION ALL
  SELECT
    sum(Stop-Start) Duration
  FROM
    Limits where L3Id IN (
      SELECT DISTINCT
        cast(substr(substr(substr(l2.s, instr(l2.s, '.')+1),
                     instr(substr(l2.s, instr(l2.s, '.')+1), '.')+1), 0,
              instr(substr(substr(l2.s, instr(l2.s, '.')+1),
                     instr(substr(l2.s, instr(l2.s, '.')+1), '.')+1), '.')) as integer) l3id
      FROM (
        SELECT
          SourceId || '.0.0.0' s,
          cast(substr(SourceId, 0, instr(SourceId, '.')) as integer) l1id
        FROM
          L2Media
        WHERE
          MediaType IN ({string.Join(",", spotMediaTypes)})
          AND ({where})
          AND SourceType IN ({string.Join(",", rightClipTypes)})
          AND SourceId IS NOT NULL
      ) l2
    )
  UNION ALL
  SELECT
    sum(WaitSeconds) Duration
  FROM
    L2Media
  WHERE
    MediaType IN ({string.Join(",", spotMediaTypes)})
    AND ({where})
    AND SourceType IN ({string.Join(",", leftInsertTypes)})
    AND SourceId IS NOT NULL
) t";

            // Accumulates exactly as the audiovisual total does: one value per batch, zero when
            // none is read.
            SelectValue(txn, dSql, TryGetNumber, scalars, token);
            totalDuration += TimeSpan.FromSeconds(scalars.DefaultIfEmpty(0).Sum());
            scalars.Clear();
        }

        return totalDuration;
    }

    #endregion Duration_Methods

    #region Private_Methods

    /// <summary>
    /// Joins the clauses into one OR condition. With no clauses it returns '(0=1)', which is false
    /// for every row, so a query built from it selects nothing.
    /// </summary>
    private string GetWhereClauseForIntegerInAny(
        string fieldName,
        IReadOnlyArray<int> values)
    {
        var where = GetWhereClausesForIntegerInAny(fieldName, values);
        return where.Count == 0 ? "(0=1)" : $"({where.Join(" OR ")})";
    }

    /// <summary>
    /// Returns one clause per batch, so each can run in its own query. When TryGetRanges expresses
    /// the values as ranges, batches of up to MaxInArgumentCount ranges go to
    /// Expr.FilterNumericBetweenAny. Otherwise batches of up to MaxInArgumentCount single values go
    /// to Expr.FilterNumericEqualsAny.
    /// </summary>
    private List<string> GetWhereClausesForIntegerInAny(
        string fieldName,
        IReadOnlyArray<int> values)
    {
        var results = new List<string>();
        if (values.TryGetRanges(out var ranges))
        {
            foreach (var rangeSubset in ranges.Batch(MaxInArgumentCount))
            {
                results.Add(Expr.FilterNumericBetweenAny(fieldName, rangeSubset.ToList()));
            }
            return results;
        }
        foreach (var subset in values.Batch(MaxInArgumentCount))
        {
            // Cast to int? because that is the element type the equality filter takes.
            results.Add(Expr.FilterNumericEqualsAny(fieldName, subset.Cast<int?>().ToList()));
        }
        return results;
    }

    /// <summary>
    /// Returns the key of each requested L1 row and of every L2, L3 and L4 row beneath it, one row
    /// per deepest descendant. The LEFT joins keep an L1 row with no children as a single row whose
    /// lower ids are null. The collected keys go through IncludeAncestorIds with 2, where the L2
    /// and L3 variants pass 3 and 4.
    /// </summary>
    private IReadOnlyArray<DatabaseId> SelectL1MediaDescendantKeys(
        ITransaction txn,
        IReadOnlyArray<int> primaryKeys,
        CancellationToken token = default)
    {
        var results = new List<DatabaseId>();

        var whereAny = GetWhereClausesForIntegerInAny("l1.AutoId", primaryKeys);
        // One query per clause, with all rows collected in the same list.
        for (var i = 0; i < whereAny.Count; ++i)
        {
            var sql = $@"SELECT
  l1.MediaType l1type,
  l1.AutoId l1id,
  l2.AutoId l2id,
  l3.AutoId l3id,
  l4.AutoId l4id
FROM
  l1media l1
LEFT OUTER JOIN
  l2media l2 ON l1.AutoId = l2.l1id
LEFT OUTER JOIN
  l3media l3 ON l2.AutoId = l3.l2id
LEFT OUTER JOIN
  l4media l4 ON l3.AutoId = l4.l3id
WHERE
  " + whereAny[i];

            SelectValue(txn, sql, TryGetMediaDatabaseId, results, token);
        }

        return IncludeAncestorIds(results, 2).AsReadOnlyArray();
    }

    /// <summary>
    /// Starts at the requested L2 rows. The INNER join to L1Media supplies the type and L1 id and
    /// drops any L2 row whose parent is missing, while LEFT joins keep L2 rows without children.
    /// </summary>
    private IReadOnlyArray<DatabaseId> SelectL2MediaDescendantKeys(
        ITransaction txn,
        IReadOnlyArray<int> primaryKeys,
        CancellationToken token = default)
    {
        var results = new List<DatabaseId>();

        var whereAny = GetWhereClausesForIntegerInAny("l2.AutoId", primaryKeys);
        for (var i = 0; i < whereAny.Count; ++i)
        {
            var sql = $@"SELECT
  l1.MediaType l1type,
  l1.AutoId l1id,
  l2.AutoId l2id,
  l3.AutoId l3id,
  l4.AutoId l4id
FROM
  l2media l2
INNER JOIN
  l1media l1 ON l1.AutoId = l2.l1id
LEFT OUTER JOIN
  l3media l3 on l2.AutoId = l3.l2id
LEFT OUTER JOIN
  l4media l4 on l3.AutoId = l4.l3id
WHERE 
  " + whereAny[i];

            SelectValue(txn, sql, TryGetMediaDatabaseId, results, token);
        }

        return IncludeAncestorIds(results, 3).AsReadOnlyArray();
    }

    /// <summary>
    /// Starts at the requested L3 rows. INNER joins to L2 and L1 drop an L3 row lacking either
    /// ancestor, and the LEFT join to L4 keeps L3 rows without children.
    /// </summary>
    private IReadOnlyArray<DatabaseId> SelectL3MediaDescendantKeys(
        ITransaction txn,
        IReadOnlyArray<int> primaryKeys,
        CancellationToken token = default)
    {
        var results = new List<DatabaseId>();

        var whereAny = GetWhereClausesForIntegerInAny("l3.AutoId", primaryKeys);
        for (var i = 0; i < whereAny.Count; ++i)
        {
            var sql = $@"SELECT
  l1.MediaType l1type,
  l1.AutoId l1id,
  l2.AutoId l2id,
  l3.AutoId l3id,
  l4.AutoId l4id
FROM
  l3media l3
INNER JOIN
  l2media l2 ON l2.AutoId = l3.l2id
INNER JOIN
  l1media l1 ON l1.AutoId = l2.l1id
LEFT OUTER JOIN
  l4media l4 on l3.AutoId = l4.l3id
WHERE 
  " + whereAny[i];

            SelectValue(txn, sql, TryGetMediaDatabaseId, results, token);
        }

        return IncludeAncestorIds(results, 4).AsReadOnlyArray();
    }

    /// <summary>
    /// Returns one key per requested L1 row that exists, with zero for the lower ids. Ids with no
    /// row are left out without error, and the list is sorted and deduped.
    /// </summary>
    private IReadOnlyArray<DatabaseId> SelectL1MediaKeys(
        ITransaction txn,
        IReadOnlyArray<int> primaryKeys,
        CancellationToken token = default)
    {
        var results = new List<DatabaseId>();

        var whereAny = GetWhereClausesForIntegerInAny("l1.AutoId", primaryKeys);
        for (var i = 0; i < whereAny.Count; ++i)
        {
            var sql = $@"SELECT
  l1.MediaType l1type,
  l1.AutoId l1id,
  0 l2id,
  0 l3id,
  0 l4id
FROM
  l1media l1
WHERE
  " + whereAny[i];

            SelectValue(txn, sql, TryGetMediaDatabaseId, results, token);
        }

        results.Sort();
        results.Dedupe();

        return results.AsReadOnlyArray();
    }

    /// <summary>
    /// One key per requested L2 row, padded with zero L3 and L4 ids. An L2 row whose L1 parent is
    /// missing is dropped by the INNER join.
    /// </summary>
    private IReadOnlyArray<DatabaseId> SelectL2MediaKeys(
        ITransaction txn,
        IReadOnlyArray<int> primaryKeys,
        CancellationToken token = default)
    {
        var results = new List<DatabaseId>();

        var whereAny = GetWhereClausesForIntegerInAny("l2.AutoId", primaryKeys);
        for (var i = 0; i < whereAny.Count; ++i)
        {
            var sql = $@"SELECT
  l1.MediaType l1type,
  l1.AutoId l1id,
  l2.AutoId l2id,
  0 l3id,
  0 l4id
FROM
  l2media l2
INNER JOIN
  l1media l1 ON l1.AutoId = l2.l1id
WHERE 
  " + whereAny[i];

            SelectValue(txn, sql, TryGetMediaDatabaseId, results, token);
        }

        results.Sort();
        results.Dedupe();

        return results.AsReadOnlyArray();
    }

    /// <summary>
    /// One key per requested L3 row with a zero L4 id. Both INNER joins must match for the row to
    /// appear.
    /// </summary>
    private IReadOnlyArray<DatabaseId> SelectL3MediaKeys(
        ITransaction txn,
        IReadOnlyArray<int> primaryKeys,
        CancellationToken token = default)
    {
        var results = new List<DatabaseId>();

        var whereAny = GetWhereClausesForIntegerInAny("l3.AutoId", primaryKeys);
        for (var i = 0; i < whereAny.Count; ++i)
        {
            var sql = $@"SELECT
  l1.MediaType l1type,
  l1.AutoId l1id,
  l2.AutoId l2id,
  l3.AutoId l3id,
  0 l4id
FROM
  l3media l3
INNER JOIN
  l2media l2 ON l2.AutoId = l3.l2id
INNER JOIN
  l1media l1 ON l1.AutoId = l2.l1id
WHERE 
  " + whereAny[i];

            SelectValue(txn, sql, TryGetMediaDatabaseId, results, token);
        }

        results.Sort();
        results.Dedupe();

        return results.AsReadOnlyArray();
    }

    /// <summary>
    /// Full four-level key for each requested L4 row. All three INNER joins must match, so a broken
    /// chain at any level drops the row.
    /// </summary>
    private IReadOnlyArray<DatabaseId> SelectL4MediaKeys(
        ITransaction txn,
        IReadOnlyArray<int> primaryKeys,
        CancellationToken token = default)
    {
        var results = new List<DatabaseId>();

        var whereAny = GetWhereClausesForIntegerInAny("l4.AutoId", primaryKeys);
        for (var i = 0; i < whereAny.Count; ++i)
        {
            var sql = $@"SELECT
  l1.MediaType l1type,
  l1.AutoId l1id,
  l2.AutoId l2id,
  l3.AutoId l3id,
  l4.AutoId l4id
FROM
  l4media l4
INNER JOIN
  l3media l3 ON l3.AutoId = l4.l3id
INNER JOIN
  l2media l2 ON l2.AutoId = l3.l2id
INNER JOIN
  l1media l1 ON l1.AutoId = l2.l1id
WHERE 
  " + whereAny[i];

            SelectValue(txn, sql, TryGetMediaDatabaseId, results, token);
        }

        results.Sort();
        results.Dedupe();

        return results.AsReadOnlyArray();
    }

    /// <summary>
    /// Uses the same depth-doubling retry as the notebook integrity check, starting at 4
    /// generations.
    /// </summary>
    private IReadOnlyArray<DatabaseId> SelectNotebookDescendantKeys(
        ITransaction txn,
        IReadOnlyArray<int> primaryKeys,
        CancellationToken token = default)
    {
        var maxGen = 4;
        var notebookKeys = SelectNotebookDescendantKeys(txn, primaryKeys, maxGen, token);
        while (notebookKeys.Any(n => n.Count == maxGen))
        {
            maxGen *= 2;
            notebookKeys = SelectNotebookDescendantKeys(txn, primaryKeys, maxGen, token);
        }

        return notebookKeys;
    }

    /// <summary>
    /// Walks down from each requested notebook, with n{i} joining a child of n{i-1}. Each row is
    /// one path of up to maxGenerations notebooks starting at the requested one, and LEFT joins
    /// keep shorter paths. Ids are written straight into an IN list batched by MaxInArgumentCount.
    /// The keys then go through IncludeAncestorIds with 1.
    /// </summary>
    private IReadOnlyArray<DatabaseId> SelectNotebookDescendantKeys(
        ITransaction txn,
        IReadOnlyArray<int> primaryKeys,
        int maxGenerations = 10,
        CancellationToken token = default)
    {
        var results = new List<DatabaseId>();

        foreach (var subset in primaryKeys.Batch(MaxInArgumentCount))
        {
            maxGenerations = Math.Max(2, maxGenerations);
            var columns = new List<string> { "n1.AutoId n1id" };
            var nsql = new List<string>();
            for (var i = 2; i <= maxGenerations; ++i)
            {
                columns.Add($"n{i}.AutoId n{i}id");
                nsql.Add($"LEFT OUTER JOIN Notebooks n{i} on n{i}.ParentId = n{i - 1}.AutoId");
            }

            var sql = $@"SELECT
  {string.Join(",", columns)}
FROM
  Notebooks n1
  {string.Join(" ", nsql)}
WHERE
  n1.AutoId IN ({string.Join(",", subset)})";

            SelectNotebookDatabaseIds(txn, sql, false, results, token);
        }

        return IncludeAncestorIds(results, 1).AsReadOnlyArray();
    }

    #endregion Private_Methods
}
