/*
 * Builds and runs SQL against the case database. It walks notebook parent chains through repeated
 * self-joins, finds notebook and media keys tied to attachment ids, recounts child rows, and
 * deletes rows by key. It also assembles media filter subqueries that other queries union
 * together. Id lists are split into batches of MaxInArgumentCount, or MaxIndexableLikeCount for
 * LIKE patterns, and each batch gets its own statement; rows from all batches gather in one list
 * that is sorted and deduplicated at the end. The string-returning builders only produce SQL text
 * for a caller to run, while the Select methods execute through the ITransaction they are given.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using System.Linq.Expressions;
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
    /// Overload of SelectNotebookKeysHavingAttachment which repeatedly calls
    /// it with a doubled maxGenerations value while any returned notebook key
    /// spans exactly maxGenerations generations.
    /// </summary>
    private IReadOnlyArray<DatabaseId> SelectNotebookKeysHavingAttachment(ITransaction txn, IReadOnlyArray<DatabaseId> attachmentIds, bool includeAttachmentDescendants = false, CancellationToken token = default)
    {
      // Start at four generations; the loop below doubles this while any key reaches the limit.
      int maxGen = 4;
      IReadOnlyArray<DatabaseId> results = SelectNotebookKeysHavingAttachment(txn, attachmentIds, includeAttachmentDescendants, maxGen, token);

      // Repeatedly double the number of maximum generations from which the
      // returned notebook keys may be derived until no returned key matches
      // that value exactly.
      while (results.Any(n => n.Count == maxGen))
      {
        // A key whose Count equals maxGen may have been cut short by the join depth, because the
        // query reaches no further than maxGen ancestors. The limit goes 4, 8, 16 and so on until
        // every returned chain is shorter than it.
        maxGen *= 2;
        // The whole query runs again, so this result replaces the earlier one rather than adding
        // to it.
        results = SelectNotebookKeysHavingAttachment(txn, attachmentIds, includeAttachmentDescendants, maxGen, token);
      }

      return results;
    }

    /// <summary>
    /// Update Children property for all records of the type specified by the
    /// parentLocationName argument where the value does not match the count of
    /// matching child records.
    /// </summary>
    private int UpdateChildCounts(ITransaction txn, IRecordSource parentSource)
    {
      // Get the record source for child records.
      var childSource = DataContext.RecordSources.GetChildSource(parentSource);
      // No child source means there is nothing to count, so no rows change and 0 is reported.
      if (childSource is null) return 0;

      string pkField = parentSource.FieldInfo.PrimaryKeyField.Name;
      string? cpKey = childSource.FieldInfo.ParentForeignKeyField?.Name;
      // The correlated subquery joins on the child's parent foreign key, so its absence stops here
      // with a Guard failure.
      Guard.IsNotNull(cpKey);

      string parentLocation = parentSource.Location;
      string childLocation = childSource.Location;

      // The correlated subquery recounts children for each parent. The IN list limits the update
      // to parents whose stored Children differs from the left-join count, so the returned row
      // count covers only changed rows. The left join keeps childless parents, and count(c.cpKey)
      // ignores NULLs; a parent stored as 2 with no child rows is therefore reset to 0.
      string sql = @$"UPDATE {parentLocation}
SET Children = (
  SELECT COUNT(*)
  FROM {childLocation} c
  WHERE c.{cpKey} = {parentLocation}.{pkField}
)
WHERE {pkField} IN (
  select p.{pkField}
  from {parentLocation} p
  left outer join {childLocation} c on c.{cpKey} = p.{pkField}
  group by p.{pkField}
  having p.Children <> count(c.{cpKey})
)";

      // The command comes from txnSqlite, so the update runs inside the caller's transaction.
      GetDb(txn, out IDbConnection conn, out IDbTransaction txnSqlite);
      using var cmd = txnSqlite.CreateCommand();

      cmd.CommandText = sql;
      // ExecuteNonQuery returns the number of parent rows updated.
      return cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Select notebook record database id records from the database.
    /// </summary>
    private IReadOnlyArray<DatabaseId> SelectNotebookKeys(ITransaction txn, IReadOnlyArray<int> ids, int maxGenerations = 10, CancellationToken token = default)
    {
      const string recordSourceLocation = "Notebooks";
      const string keyField = nameof(Notebook.AutoId);

      List<DatabaseId> results = new();

      foreach (var batch in ids.Batch(MaxInArgumentCount))
      {
        // Ids become quoted text literals for the IN list; a batch {3, 7} becomes '3','7'.
        string whereClause = '\'' + string.Join("','", batch) + '\'';
        // At least two generations, so at least one self-join is always emitted.
        maxGenerations = Math.Max(2, maxGenerations);

        List<string> selectClauses = new List<string>() { $"n1.AutoId n1id" };
        List<string> joinClauses = new List<string>();

        // Each generation i adds a column n{i}id and a LEFT OUTER JOIN from n{i} to the parent of
        // n{i-1}. The left join keeps chains that end early, leaving NULL in the deeper columns.
        // With maxGenerations 3 the select lists n1id, n2id, n3id over two joins.
        for (int i = 2; i <= maxGenerations; i++)
        {
          selectClauses.Add($"n{i}.AutoId n{i}id");
          joinClauses.Add($"LEFT OUTER JOIN {recordSourceLocation} n{i} on n{i}.{keyField} = n{i - 1}.ParentId");
        }

        string sql = @$"SELECT
  {string.Join(",", selectClauses)}
FROM
  {recordSourceLocation} n1
{string.Join(" ", joinClauses)}
WHERE
  n1.{keyField} IN ({whereClause}) ";

        // Passing true makes each row be read by TryGetNotebookAscDatabaseId, which matches the
        // n1-first column order built above.
        SelectNotebookDatabaseIds(txn, sql, true /* ascGenerations */, results, token);
      }

      // Batches can overlap in ancestors, so the combined list is sorted, then Dedupe is applied
      // before it is returned read-only.
      results.Sort();
      results.Dedupe();
      return results.AsReadOnlyArray();
    }

    /// <summary>
    /// Select notebook key sequence records from the database for records
    /// matching the attachmentIds, including attachment descendants when
    /// includeAttachmentDescendants is true.
    /// </summary>
    /// <remarks>
    /// Note: at the moment, includeAttachmentDescendants only applies to L1
    /// and L2 level media records.
    /// </remarks>
    private IReadOnlyArray<DatabaseId> SelectNotebookKeysHavingAttachment(ITransaction txn, IReadOnlyArray<DatabaseId> attachmentIds, bool includeAttachmentDescendants = false, int maxGenerations = 10, CancellationToken token = default)
    {
      const string recordSourceLocation = "Notebooks";
      const string parentKeyField = nameof(Notebook.ParentId);
      const string nameField = nameof(Notebook.Name);
      const string flagsField = nameof(Notebook.Flags);

      List<DatabaseId> results = new();
      List<string> likeMatchClausesAttachmentIds = new();
      List<string> likeMatchClausesAttachmentDescendants = new();

      // Same two-generation minimum as SelectNotebookKeys.
      maxGenerations = Math.Max(2, maxGenerations);

      List<string> selectClauses = new List<string>() { $"n1.AutoId n1id" };
      List<string> joinClauses = new List<string>();

      // The ancestor columns and joins are built once and reused by every query below.
      for (int i = 2; i <= maxGenerations; i++)
      {
        selectClauses.Add($"n{i}.AutoId n{i}id");
        joinClauses.Add($"LEFT OUTER JOIN {recordSourceLocation} n{i} on n{i}.AutoId = n{i - 1}.{parentKeyField}");
      }

      // Generate clauses for exact name match with attachment IDs.
      foreach (var batch in attachmentIds.Batch(MaxInArgumentCount))
      {
        // Exact matching compares attachment ids, as quoted text, with the notebook Name; there is
        // one IN list per batch.
        likeMatchClausesAttachmentIds.Add('\'' + string.Join("','", batch) + '\'');
      }

      // Generate LIKE match clauses for notebook names which start with an
      // attachment record ID and a decimal (ex: '123.4.5').
      if (includeAttachmentDescendants)
      {
        // Prefix patterns are batched by MaxIndexableLikeCount, independently of the exact-match
        // batches.
        foreach (var batch in attachmentIds.Batch(MaxIndexableLikeCount))
        {
          List<string> personAndItemLikeMatchClauses = new();

          foreach (var id in batch)
          {
            // Only L1 and L2 media ids get a prefix pattern. For id 123 the pattern '123.%'
            // matches '123.4.5' but not '1234'.
            if (id.IsL1Media() || id.IsL2Media())
            {
              personAndItemLikeMatchClauses.Add($"n1.{nameField} LIKE '{id}.%'");
            }
          }

          // A batch holding no L1 or L2 ids adds no clause, so no empty OR is ever sent.
          if (personAndItemLikeMatchClauses.Count > 0)
          {
            likeMatchClausesAttachmentDescendants.Add(Expr.Or(personAndItemLikeMatchClauses));
          }
        }
      }

      // One query per exact-match batch, limited to notebooks whose Flags equal IsMedia exactly;
      // this is an equality test, not a bit test.
      foreach (var clause in likeMatchClausesAttachmentIds)
      {
        string sql = @$"SELECT
  {string.Join(",", selectClauses)}
FROM
  {recordSourceLocation} n1
{string.Join(" ", joinClauses)}
WHERE
  n1.{flagsField} = {(int)NotebookFlags.IsMedia} and n1.{nameField} IN ({clause})";

        SelectNotebookDatabaseIds(txn, sql, true /* ascGenerations */, results, token);
      }

      // The descendant queries have the same shape and feed the same results list.
      foreach (var filter in likeMatchClausesAttachmentDescendants)
      {
        string sql = @$"SELECT
  {string.Join(",", selectClauses)}
FROM
  {recordSourceLocation} n1
{string.Join(" ", joinClauses)}
WHERE
  n1.{flagsField} = {(int)NotebookFlags.IsMedia} and ({filter})";

        SelectNotebookDatabaseIds(txn, sql, true /* ascGenerations */, results, token);
      }

      // Exact and prefix matches are merged here by sorting, then Dedupe.
      results.Sort();
      results.Dedupe();
      return results.AsReadOnlyArray();
    }

    private IReadOnlyArray<DatabaseId> SelectMediaKeysHavingAttachment(ITransaction txn, IReadOnlyArray<DatabaseId> attachmentIds, bool includeAttachmentDescendants = false, CancellationToken token = default)
    {
      // Without descendants only L2 and L3 ids can match, so other ids are dropped before
      // batching.
      if (includeAttachmentDescendants == false)
      {
        // We're only going to match L2Media or L3Media attachments, so we can
        // filter the others out right away.
        attachmentIds = attachmentIds.Where(a => a.IsL2Media() || a.IsL3Media()).ToReadOnly();
      }

      List<DatabaseId> results = new List<DatabaseId>();
      List<string> itemWhereClauses = new();
      List<string> itemLikeWhereClauses = new();
      List<string> itemMatchFilters = new();
      List<string> itemLikeMatchFilters = new();

      foreach (var batch in attachmentIds.Batch(MaxInArgumentCount))
      {
        // The batch repeats the L2/L3 test, so even with descendants on, L1 ids never reach the
        // exact-match queries and feed only the LIKE patterns.
        var batchStrings = batch.Where(i => i.IsL2Media() || i.IsL3Media()).Select(i => i.ToString());
        var itemsIn = batchStrings.ToReadOnly();

        // The same id strings are matched against l2.SourceId for the first half of the union and
        // l4.SourceId for the second.
        var itemWhereClause = Expr.FilterTextMatchesAny("l2.SourceId", itemsIn);
        var itemLikeWhereClause = Expr.FilterTextMatchesAny("l4.SourceId", itemsIn);

        // A batch with no L2 or L3 ids yields an empty clause and is skipped. Both lists are
        // appended together, which keeps them index-aligned for the loop below.
        if (string.IsNullOrWhiteSpace(itemWhereClause) == false)
        {
          itemWhereClauses.Add(itemWhereClause);
          itemLikeWhereClauses.Add(itemLikeWhereClause);
        }
      }

      // Generate LIKE MATCH clauses for item names which start with a
      // person ID and a decimal (ex: '1.2.3').
      if (includeAttachmentDescendants)
      {
        List<string> itemLikeMatches = new();
        List<string> itemLikeMatch4s = new();

        foreach (var batch in attachmentIds.Batch(MaxIndexableLikeCount))
        {
          // These lists are reused for each batch and cleared, so each OR holds only the current
          // batch's patterns.
          itemLikeMatches.Clear();
          itemLikeMatch4s.Clear();

          foreach (var id in batch)
          {
            if (id.IsL1Media() || id.IsL2Media())
            {
              // Each L1 or L2 id gets a prefix pattern against both SourceId columns; id 1 gives
              // '1.%', which matches '1.2.3'.
              itemLikeMatches.Add($"l2.SourceId LIKE '{id}.%'");
              itemLikeMatch4s.Add($"l4.SourceId LIKE '{id}.%'");
            }
          }

          if (itemLikeMatches.Count > 0)
          {
            itemMatchFilters.Add(Expr.Or(itemLikeMatches));
            itemLikeMatchFilters.Add(Expr.Or(itemLikeMatch4s));
          }
        }
      }

      // Entry i of each list goes into the same statement, so the lists must stay paired.
      Guard.IsTrue(itemWhereClauses.Count == itemLikeWhereClauses.Count, "countsAreEqual");

      // Each statement unions L2 rows, with l3id and l4id fixed at 0, and L4 rows joined up
      // through L3, L2 and L1. Both halves yield the same five columns, which
      // TryGetMediaDatabaseId reads.
      for (int i = 0; i < itemLikeWhereClauses.Count; i++)
      {
        string sql = @$"SELECT
  l1.MediaType l1type, l1.AutoId l1id, l2.AutoId l2id, 0 l3id, 0 l4id
FROM
  l2media l2
INNER JOIN
  l1media l1 on l2.L1Id = l1.AutoId
WHERE
  {itemWhereClauses[i]}
UNION ALL 
SELECT
  l1.MediaType l1type, l1.AutoId l1id, l2.AutoId l2id, l3.AutoId l3id, l4.AutoId l4id
FROM
  l4media l4
INNER JOIN
  l3media l3 on l4.l3id = l3.AutoId
INNER JOIN
  l2media l2 on l3.l2id = l2.AutoId
INNER JOIN
  l1media l1 on l2.l1id = l1.AutoId
WHERE
  {itemLikeWhereClauses[i]}";

        SelectValue(txn, sql, TryGetMediaDatabaseId, results, token);
      }

      Guard.IsTrue(itemMatchFilters.Count == itemLikeMatchFilters.Count, "countsAreEqual");

      // The descendant patterns run through the same two-part query, with entry i of each filter
      // list used together.
      for (int i = 0; i < itemMatchFilters.Count; i++)
      {
        string sql = @$"SELECT
  l1.MediaType l1type, l1.AutoId l1id, l2.AutoId l2id, 0 l3id, 0 l4id
FROM
  l2media l2
INNER JOIN
  l1media l1 on l2.L1Id = l1.AutoId
WHERE
  {itemMatchFilters[i]}
UNION ALL 
SELECT
  l1.MediaType l1type, l1.AutoId l1id, l2.AutoId l2id, l3.AutoId l3id, l4.AutoId l4id
FROM
  l4media l4
INNER JOIN
  l3media l3 on l4.l3id = l3.AutoId
INNER JOIN
  l2media l2 on l3.l2id = l2.AutoId
INNER JOIN
  l1media l1 on l2.l1id = l1.AutoId
WHERE
  {itemLikeMatchFilters[i]}";

        SelectValue(txn, sql, TryGetMediaDatabaseId, results, token);
      }

      // Exact and descendant matches are merged by sorting, then Dedupe.
      results.Sort();
      results.Dedupe();
      return results.AsReadOnlyArray();
    }

    private bool TryGetWhereClauseForScriptOrScene(string scriptKeyFieldName, string sceneKeyFieldName, IEnumerable<DatabaseId> keys, out string? where)
    {
      // Keys that are neither scripts nor scenes are ignored.
      var scriptIds = keys.Where(i => i.IsScript()).Select(i => i.PrimaryKey).ToReadOnly();
      var sceneIds = keys.Where(i => i.IsScene()).Select(i => i.PrimaryKey).ToReadOnly();

      // With nothing to filter on, the method reports false and sets where to an empty string.
      if (scriptIds.IsEmpty && sceneIds.IsEmpty)
      {
        where = string.Empty;
        return false;
      }

      // This stays null until a non-empty list is seen; at least one list is non-empty here, so
      // where ends up non-null.
      string? whereClause = null;

      if (scriptIds.Count > 0)
      {
        whereClause = GetWhereClauseForIntegerInAny(scriptKeyFieldName, scriptIds);

      }

      if (sceneIds.Count > 0)
      {
        // When both kinds are present the two conditions are joined with OR, so a row matches if
        // it is in either list.
        if (whereClause is not null) whereClause += @" OR";
        whereClause += GetWhereClauseForIntegerInAny(sceneKeyFieldName, sceneIds);
      }

      where = whereClause;
      return true;
    }

    private string GetFilterWithSelectForL1(MediaType mediaType, RangeI? resultRange = null, MediaId? mediaIdSearch = null, string? nameSearch = null, RecordSearchQueryMatchLevel matchLevel = RecordSearchQueryMatchLevel.Exact, bool includeAdmittedOnly = false, bool? hasSynchedTranscript = null)
    {
      List<string> matchFilters = new List<string>();

      // Only a level 1 id search can name an L1 record; ids of deeper levels add no ID filter
      // here.
      if (mediaIdSearch is not null && mediaIdSearch.Value.Level == 1)
      {
        matchFilters.Add(GetTextFilter("ID", mediaIdSearch.Value.Id, matchLevel));
      }

      if (nameSearch is not null)
      {
        // Name COLLATE NOCASE>'' excludes NULL and empty names before the text test is applied.
        matchFilters.Add("Name COLLATE NOCASE>'' AND " + GetTextFilter("Name", nameSearch, matchLevel));
      }

      List<string> andFilters = new List<string>();

      if (matchFilters.Count > 0)
      {
        // ID and Name matches are ORed inside parentheses so they bind as one term beside the
        // ANDed conditions.
        andFilters.Add($"({matchFilters.Join(" OR ")})");
      }

      // Virtual records are always excluded, so andFilters is never empty and the guard below
      // holds.
      andFilters.Add($"Flags<>{(int)MediaFlags.Virtual}");

      if (includeAdmittedOnly)
      {
        andFilters.Add("AdmittedOn IS NOT NULL");
      }

      // A null hasSynchedTranscript adds no filter; true or false compares Filename with
      // Constants.FilenameNoSync.
      if (hasSynchedTranscript == true)
      {
        andFilters.Add("Filename<>'" + Constants.FilenameNoSync + "'");
      }
      else if (hasSynchedTranscript == false)
      {
        andFilters.Add("Filename='" + Constants.FilenameNoSync + "'");
      }

      Guard.IsTrue(andFilters.Count > 0, "hasAnds");
      // The leading AND appends these conditions after the MediaType test in the query below.
      string processedMatchFilter = "AND " + $"{andFilters.Join(" AND ", int.MaxValue)}";

      string limitClause = GetLimitClause(resultRange);

      // Five key columns, with zeros for the deeper levels, use the same names as the L2 and L3
      // builders so their results line up by column.
      return @$"SELECT 
  mediaType media_mediaType,
  AutoId    media_L1Id,
  0         media_l2Id,
  0         media_l3Id,
  0         media_l4id
FROM 
  l1media
WHERE
  MediaType={(int)mediaType}
  {processedMatchFilter}
{limitClause}";
    }

    /// <summary>
    /// Generate a subquery string for L2Media matches (Example, PersonMedia,
    /// ItemMedia).
    /// </summary>
    private string GetFilterWithSelectForL2(MediaType mediaType, RangeI? resultRange = null, MediaId? mediaIdSearch = null, string? nameSearch = null, string? batesSearch = null, RecordSearchQueryMatchLevel matchLevel = RecordSearchQueryMatchLevel.Exact, bool includeAdmittedOnly = false)
    {
      // Extend the l2media query with information about L1 media and sort on
      // the alpha portions of the native ID regardless of query field.
      string joinClause = string.Empty;

      var l2MatchFilters = new List<string>();
      string l1MatchFilter = string.Empty;
      if (mediaIdSearch is not null)
      {
        // A level 1 id is matched against L1 only for match levels ordered at or after BeginsWith.
        if (matchLevel >= RecordSearchQueryMatchLevel.BeginsWith && mediaIdSearch.Value.Level == 1)
        {
          l1MatchFilter = GetTextFilter("l1.Id", mediaIdSearch.Value.Id, matchLevel);
        }

        if (mediaIdSearch.Value.Level == 2)
        {
          // A level 2 id needs an exact L1 Id plus the L2 barcode.
          l2MatchFilters.Add(Expr.FilterTextMatches("l1.Id", mediaIdSearch.Value.Id) + $" AND l2.BarcodeId={mediaIdSearch.Value.L2BarcodeId}");
        }

        // Id filters reference l1.Id, so the L1 join is added whenever an id search is given.
        joinClause = "INNER JOIN l1media l1 ON l1.autoId = l2.l1id";
      }

      if (nameSearch is not null)
      {
        l2MatchFilters.Add("l2.Name COLLATE NOCASE>'' AND " + GetTextFilter("l2.Name", nameSearch, matchLevel));
      }

      if (batesSearch is not null)
      {
        l2MatchFilters.Add("l2.BatesNumber COLLATE NOCASE>'' AND " + GetTextFilter("l2.BatesNumber", batesSearch, matchLevel));
      }

      var matchFilter = new List<string>();

      if (l2MatchFilters.Count > 0)
      {
        matchFilter.Add("(" + l2MatchFilters.Join(" OR ") + ")");
      }

      if (includeAdmittedOnly)
      {
        matchFilter.Add("l2.AdmittedOn IS NOT NULL");
      }

      // No filters leaves the WHERE with only the MediaType test.
      string processedWhereClause = matchFilter.Count > 0 ? "AND " + matchFilter.Join(" AND ", int.MaxValue) : string.Empty;

      string limitClause = GetLimitClause(resultRange);

      // If the l1MatchFilter has a value, then union it with the l2 query.
      // We do this so SQLite will query the L1 Records first which is way
      // faster for partial or wild card queries that cannot deterimine
      // what the Proper ID:BarcodeId mapping is required for using the
      // SQLite index.
      string l1MatchClause = string.Empty;
      // The L1-driven select is placed before the main one with UNION ALL, so rows from both
      // branches are returned and may repeat. In SQLite, the limitClause after the final select
      // applies to the whole compound.
      if (string.IsNullOrEmpty(l1MatchFilter) == false)
      {
        l1MatchClause = @$"SELECT 
  l2.mediaType media_mediaType,
  l2.L1Id media_L1Id,
  l2.AutoId media_l2Id,
  0 media_l3Id,
  0 media_l4id
FROM 
  l2media l2
INNER JOIN 
  l1media l1 ON l1.autoId = l2.l1id
WHERE 
  l2.MediaType = {(int)mediaType} 
  AND ({l1MatchFilter})
UNION ALL";
      }

      // The main L2 select, preceded by the optional L1 branch.
      return @$"{l1MatchClause}
SELECT 
  l2.mediaType media_mediaType,
  l2.L1Id      media_L1Id,
  l2.AutoId    media_l2Id,
  0         media_l3Id,
  0         media_l4id
FROM 
  l2media l2
{joinClause}
WHERE
  l2.MediaType={(int)mediaType}
  {processedWhereClause}
{limitClause}";
    }

    /// <summary>
    /// Generate a subquery string for L3Media matches (ex: ExhibitMedia, BoxMedia).
    /// </summary>
    private string GetFilterWithSelectForL3(MediaType mediaType, RangeI? resultRange = null, MediaId? mediaIdSearch = null, string? nameSearch = null, RecordSearchQueryMatchLevel matchLevel = RecordSearchQueryMatchLevel.Exact, bool includeAdmittedOnly = false)
    {
      // Extend the l3media query with information about L1 and L2 media and sort on
      // the alpha portions of the native ID regardless of query field.
      string joinClause = string.Empty;

      var matchFilters = new List<string>();
      if (mediaIdSearch is not null)
      {
        // Level 1 and level 2 ids are used only for match levels at or after BeginsWith; a level 3
        // id below is always matched exactly on all three parts.
        if (matchLevel >= RecordSearchQueryMatchLevel.BeginsWith)
        {
          if (mediaIdSearch.Value.Level == 1)
          {
            matchFilters.Add(GetTextFilter("l1.Id", mediaIdSearch.Value.Id, matchLevel));
          }

          if (mediaIdSearch.Value.Level == 2)
          {
            matchFilters.Add(Expr.FilterTextMatches("l1.Id", mediaIdSearch.Value.Id) + $" AND l2.BarcodeId={mediaIdSearch.Value.L2BarcodeId}");
          }
        }

        if (mediaIdSearch.Value.Level == 3)
        {
          matchFilters.Add(Expr.FilterTextMatches("l1.Id", mediaIdSearch.Value.Id) + $" AND l2.BarcodeId={mediaIdSearch.Value.L2BarcodeId}" + $" AND l3.BarcodeId={mediaIdSearch.Value.L3BarcodeId}");
        }

        // The L1 join is needed only when an id filter references l1.Id. The L2 join below is
        // always present because l2.L1Id supplies media_L1Id.
        joinClause = "INNER JOIN l1media l1 ON l1.autoId = l2.l1id";
      }

      if (nameSearch is not null)
      {
        matchFilters.Add("l3.Name COLLATE NOCASE>'' AND " + GetTextFilter("l3.Name", nameSearch, matchLevel));
      }

      List<string> l3MatchFilter = new List<string>();

      if (matchFilters.Count > 0)
      {
        l3MatchFilter.Add("(" + matchFilters.Join(" OR ") + ")");
      }

      if (includeAdmittedOnly)
      {
        // The admitted test reads AdmittedOn from the parent L2 row.
        l3MatchFilter.Add("l2.AdmittedOn IS NOT NULL");
      }

      string processedWhereClause = l3MatchFilter.Count > 0 ? "AND " + l3MatchFilter.Join(" AND ", int.MaxValue) : string.Empty;

      string limitClause = GetLimitClause(resultRange);

      // Produces the same five-column shape as the L1 and L2 builders, with L4 fixed at 0.
      return @$"SELECT 
  l3.mediaType media_mediaType,
  l2.L1Id      media_L1Id,
  l3.L2Id      media_l2Id,
  l3.AutoId    media_l3Id,
  0            media_l4id
FROM 
  l3media l3
INNER JOIN L2media l2 
  ON l2.AutoId = l3.L2Id
{joinClause}
WHERE
  l3.MediaType={(int)mediaType}
  {processedWhereClause}
{limitClause}";
    }

    protected void SelectNotebookDatabaseIds(ITransaction txn, string sql, bool ascGenerations, List<DatabaseId> results, CancellationToken token = default)
    {
      // The flag chooses which reader interprets the generation columns of each row.
      if (ascGenerations)
      {
        SelectValue(txn, sql, TryGetNotebookAscDatabaseId, results, token);
      }
      else
      {
        SelectValue(txn, sql, TryGetNotebookDatabaseId, results, token);
      }
    }

    /// <summary>
    /// Fill the data record source with the data from the the specified
    /// data reader.
    /// </summary>
    private bool FillRecord(IRecord? record, IDataRecord source, string source_field_prefix, ref DataRecordAdapter adapter)
    {
      // A null record fills nothing and reports false.
      if (record == null) return false;
      
      try
      {
        IReadOnlyArray<DataField> dataFields = record.DataFields;

        // The adapter is reused across calls while its source, field array and prefix are
        // unchanged by reference; any difference builds a new one. That is why it is passed by
        // ref.
        if (adapter?.Source != record || adapter?.Fields != dataFields || adapter?.SourceFieldNamePrefix != source_field_prefix)
        {
          adapter = new DataRecordAdapter(source, dataFields, DataContext.DataSerializer, source_field_prefix);
        }

        adapter.CopyTo(record);
        return true;
      }
      catch (ArgumentException)
      {
        // An ArgumentException while building or copying becomes false; other exceptions
        // propagate.
        return false;
      }
    }

    private void DeleteByPrimaryKey(IReadOnlyArray<int> keys, RecordSourceLocation location, IDbCommand cmd)
    {
      // An empty key list issues no statement.
      if (keys.Count == 0) return;

      foreach (var batch in keys.Batch(MaxInArgumentCount))
      {
        // Keys are joined unquoted, and AutoId is used as the key column for every location. The
        // caller's command is reused, with its CommandText replaced for each batch.
        string sql = $"DELETE FROM {location} WHERE {nameof(Notebook.AutoId)} IN ({string.Join(",", batch)})";
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
      }
    }

    private string GetTextFilter(string fieldName, string value, RecordSearchQueryMatchLevel matchLevel)
    {
      // Any match level not listed throws NotImplementedException.
      return matchLevel switch
      {
        RecordSearchQueryMatchLevel.Exact => Expr.FilterTextMatches(fieldName, value),
        RecordSearchQueryMatchLevel.BeginsWith => Expr.FilterTextBeginsWith(fieldName, value),
        RecordSearchQueryMatchLevel.Contains => Expr.FilterTextContains(fieldName, value),
        _ => throw new NotImplementedException(),
      };
    }

    /// <summary>
    /// Pads media rows with NULL scene and link columns and a constant sort_relevance, so they line
    /// up column for column with scene and link selects in a union.
    /// </summary>
    private static string GetFilterUnionSelectForMedia(string mediaTableAlias, int sortRelevance)
    {
      return $@"SELECT
  {mediaTableAlias}.*,
  NULL scene_mediaType, NULL scene_l1id, NULL scene_l2id, NULL scene_l3id, NULL scene_l4id,
  NULL link_mediaType,  NULL link_l1id,  NULL link_l2id,  NULL link_l3id,  NULL link_l4id,
  {sortRelevance} sort_relevance
FROM
  {mediaTableAlias}";
    }

    /// <summary>
    /// Scene rows are kept only when all five media key columns match a row of the media alias, and
    /// only the link columns are padded with NULL.
    /// </summary>
    private static string GetFilterUnionSelectForScenes(string scenesTableAlias, string mediaTableAlias, int sortRelevance)
    {
      return $@"SELECT 
  {scenesTableAlias}.*,
  NULL link_mediaType, NULL link_l1id, NULL link_l2id, NULL link_l3id, NULL link_l4id,
  {sortRelevance} sort_relevance
FROM 
  {mediaTableAlias}
INNER JOIN
  {scenesTableAlias} 
  ON {mediaTableAlias}.media_mediaType = {scenesTableAlias}.media_mediaType 
    AND {mediaTableAlias}.media_l1Id = {scenesTableAlias}.media_l1id 
    AND {mediaTableAlias}.media_l2Id = {scenesTableAlias}.media_l2id 
    AND {mediaTableAlias}.media_l3Id = {scenesTableAlias}.media_l3id 
    AND {mediaTableAlias}.media_l4Id = {scenesTableAlias}.media_l4id";
    }
  }
}
