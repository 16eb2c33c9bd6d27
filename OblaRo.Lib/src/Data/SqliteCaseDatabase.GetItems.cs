/*
 * Builds the SQL and id lists used to load many case records in one query. CreateBulkSelectSql
 * groups the requested ids by level and emits one SELECT per level. It adds SELECTs for related
 * rows: transcripts, limits, and scene, shared-annotation and linked sources. It defines only the
 * common table expressions those SELECTs reference, and each one projects the same ordered columns
 * under a level tag so all parts combine with UNION ALL. The helpers expand id lists with the
 * ancestors between neighbouring entries, and GetLimitClause turns an optional range into an
 * SQLite LIMIT clause.
 */
using System.Collections.Generic;
using System.Linq;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Models;

namespace OblaRo.Data;
partial class SqliteCaseDatabase
{
    /// <summary>
    /// Returns SELECT DISTINCT over a WITH block and a UNION ALL of part queries. locationAlias
    /// names the first column, which holds the literal tag 'L1' to 'L4', 'Li' or 'Tr' marking which
    /// source a row came from. Only the integer PrimaryKey values are written into the IN lists.
    /// </summary>
    private static string CreateBulkSelectSql(IReadOnlyList<DatabaseId> queryKeys, 
        string locationAlias)
    {
        // Each entry is a complete SELECT in the shared column layout; all are joined with UNION
        // ALL at the end.
        List< string > sqlParts = new();

        // order by ids for intermediate types
        IReadOnlyArray<int> l1s = queryKeys
            .Where(k => k.IsL1Media())
            .Select(k => k.PrimaryKey)
            .ToReadOnly();
        IReadOnlyArray<int> l2s = queryKeys
            .Where(k => k.IsL2Media())
            .Select(k => k.PrimaryKey)
            .ToReadOnly();
        IReadOnlyArray<int> l3s = queryKeys
            .Where(k => k.IsL3Media())
            .Select(k => k.PrimaryKey)
            .ToReadOnly();
        IReadOnlyArray<int> l4s = queryKeys
            .Where(k => k.IsL4Media())
            .Select(k => k.PrimaryKey)
            .ToReadOnly();

        // Each flag records that a part query refers to the CTE of that name. Only flagged CTEs
        // are emitted, so every block below must set the flag for each name its SQL uses, or the
        // query refers to an undefined name.
        bool needsL1Table = false;
        bool needsCoreL2Table = false;
        bool needsCoreL3Table = false;
        bool needsCoreL4Table = false;
        bool needsSceneSourcesTable = false;
        bool needsAnnotSourcesTable = false;
        bool needsLimitTable = false;
        bool needsL4SourcesTable = false;
        bool needsTranscriptsTable = false;

        // check for complex media types
        if (l1s.Count > 0)
        {
            string l1IdString = string.Join(",", l1s);
            // The names l1, l2, l3, l4, lim and tr in part queries resolve to the CTEs defined
            // below, not to the stored tables.
            sqlParts.Add($"SELECT * FROM L1 WHERE AutoID IN ({l1IdString})");
            needsL1Table = true;

            // Deposition keys are looked up only inside the L1 branch; the SQL additionally
            // requires mediatype 9 on the joined l1 row.
            var l1DepoIds = queryKeys
                .Where(k => k.IsMedia(MediaType.Deposition))
                .Select(k => k.PrimaryKey)
                .ToReadOnly();
            if (l1DepoIds.Count > 0)
            {
                string l1depositionIdString = string.Join(",", l1DepoIds);
                sqlParts.Add(
$@"SELECT 
    tr.* 
FROM
    tr 
INNER JOIN 
    l1 ON l1.AutoId = tr.l1Id 
WHERE 
    l1.mediatype = 9 
    AND l1.AutoID IN ({l1depositionIdString})");
                needsTranscriptsTable = true;
            }
        }

        if (l2s.Count > 0)
        {
            string l2IdString = string.Join(",", l2s);
            sqlParts.Add($"SELECT * from l2 where AutoID IN ({l2IdString})");
            needsCoreL2Table = true;

            // need a limits table?
            var l2sWithLimits = queryKeys
                .Where(k => k.IsL2Media() && k.HasLimit())
                .Select(k => k.PrimaryKey)
                .ToReadOnly();
            // One query takes limits whose L2 row has mediatype 5 or 13. The other takes limits
            // tied to an L3 row under the same L2 with mediatype 8 or 10. Both are keyed by the
            // requested L2 ids, which is why the l3 CTE is also flagged.
            if (l2sWithLimits.Count > 0)
            {
                string l2LimitIdString = string.Join(",", l2sWithLimits);
                sqlParts.AddRange(new string[]{
$@"SELECT 
    lim.* 
FROM
    lim 
INNER JOIN 
    l2 on l2.AutoId = lim.L2id 
WHERE 
    l2.mediatype IN (5, 13) 
    AND lim.L2Id IN ({l2LimitIdString})",
$@"SELECT 
    lim.* 
FROM 
    lim 
INNER JOIN 
    l3 on l3.L2Id = lim.L2id 
    AND l3.AutoId = lim.l3Id 
WHERE 
    l3.mediatype IN (8, 10) 
    AND lim.L2Id IN ({l2LimitIdString})"});
                needsCoreL2Table = true;
                needsCoreL3Table = true;
                needsLimitTable = true;
            }

            // check for sceneSources queries
            var sceneIds = queryKeys
                .Where(k => k.IsScene())
                .Select(k => k.PrimaryKey)
                .ToReadOnly();
            // Scene keys are checked only when L2 keys exist. l2_SourceIds is keyed by the L2
            // AutoId, and the three joins return the L1, L2 and L3 rows named by each scene's
            // parsed SourceId.
            if (sceneIds.Count > 0)
            {
                string sceneSourcesIdString = string.Join(",", sceneIds);
                sqlParts.AddRange(new string[]{
$@"SELECT 
    l1.* 
FROM 
    l1 
INNER JOIN
    l2_sourceIds ON l2_sourceIds.l1id = l1.Autoid 
WHERE 
    l2_sourceIds.AutoID IN ({sceneSourcesIdString})",
$@"SELECT 
    l2.* 
FROM 
    l2 
INNER JOIN
    l2_sourceIds ON l2_sourceIds.l2id = l2.Autoid 
WHERE 
    l2_sourceIds.AutoID IN ({sceneSourcesIdString})",
$@"SELECT 
    l3.* 
FROM 
    l3 
INNER JOIN
    l2_sourceIds ON l2_sourceIds.l3id = l3.Autoid 
WHERE 
    l2_sourceIds.AutoID IN ({sceneSourcesIdString})"
                });
                needsL1Table = true;
                needsCoreL2Table = true;
                needsCoreL3Table = true;
                needsSceneSourcesTable = true;
                // add limits table if needed
                sqlParts.AddRange(new string[]{
$@"SELECT 
    lim.* 
FROM 
    lim 
INNER JOIN 
    l2_sourceIds on l2_sourceIds.l2id = lim.L2id 
WHERE 
    l2_sourceIds.sourcetype IN (5, 13) 
    AND l2_sourceIds.AutoID IN ({sceneSourcesIdString})",
$@"SELECT 
    lim.* 
FROM 
    lim 
INNER JOIN
    l2_sourceIds on l2_SourceIds.l3id = lim.l3Id 
WHERE 
    l2_sourceIds.sourcetype IN (8, 10) 
    AND l2_sourceIds.AutoID IN ({sceneSourcesIdString})"
                });
                // Limits reached through scene sources: sourcetype 5 or 13 match by L2 id, 8 or 10
                // by L3 id.
                needsLimitTable = true;
                needsCoreL3Table = true;
            }
        }

        // Clip and treatment keys among the L3 keys also load the rows named in their
        // shared-treatment and shared-clip options.
        if (l3s.Count > 0)
        {
            // order by ids for intermediate types
            string l3IdString = string.Join(",", l3s);
            sqlParts.Add($"SELECT * FROM l3 WHERE AutoID IN ({l3IdString})");
            needsCoreL3Table = true;

            // need shared annots table?
            var l3AnnotIds  = queryKeys
                .Where(k => k.IsMedia(MediaType.Clip) || k.IsMedia(MediaType.Treatment))
                .Select(k => k.PrimaryKey)
                .ToReadOnly();
            if (l3AnnotIds.Count > 0)
            {
                string l3AnnotsIdString = string.Join(",", l3AnnotIds);
                sqlParts.AddRange(new string[]{
$@"SELECT 
    l1.* 
FROM 
    l1 
INNER JOIN
    l3_SharedL3Ids ON l3_SharedL3Ids.l1id = l1.Autoid 
WHERE 
    l3_SharedL3Ids.AutoID IN ({l3AnnotsIdString})",
$@"SELECT 
    l2.* 
FROM 
    l2 
INNER JOIN
    l3_SharedL3Ids ON l3_SharedL3Ids.l2id = l2.Autoid 
WHERE 
    l3_SharedL3Ids.AutoID IN ({l3AnnotsIdString})",
$@"SELECT 
    l3.* 
FROM 
    l3 
INNER JOIN
    l3_SharedL3Ids ON l3_SharedL3Ids.l3id = l3.Autoid 
WHERE 
    l3_SharedL3Ids.AutoID IN ({l3AnnotsIdString})"
            });
                needsL1Table = true;
                needsCoreL2Table = true;
                needsCoreL3Table = true;
                needsAnnotSourcesTable = true;
            }
        }

        // l4_SourceIds is keyed by the L4 AutoId, so the same id list selects the L4 rows and the
        // L1, L2 and L3 rows named by their SourceId.
        if (l4s.Count > 0)
        {
            string l4IdString = string.Join(",", l4s);
            sqlParts.Add($"SELECT * FROM l4 WHERE AutoID IN ({l4IdString})");
            needsCoreL4Table = true;
            // need l4 specific tables
            sqlParts.AddRange(new string[]{
$@"SELECT 
    l1.*
FROM 
    l1 
INNER JOIN
    l4_sourceIds ON l4_sourceIds.l1id = l1.Autoid 
WHERE 
    l4_sourceIds.AutoID IN ({l4IdString})",
$@"SELECT
    l2.* 
FROM 
    l2 
INNER JOIN
    l4_sourceIds ON l4_sourceIds.l2id = l2.Autoid 
WHERE 
    l4_sourceIds.AutoID IN ({l4IdString})",
$@"SELECT
    l3.*
FROM 
    l3 
INNER JOIN
    l4_sourceIds ON l4_sourceIds.l3id = l3.Autoid 
WHERE 
    l4_sourceIds.AutoID IN ({l4IdString})"});
            needsL1Table = true;
            needsCoreL2Table = true;
            needsCoreL3Table  = true;
            needsL4SourcesTable = true;
        }

        // build query

        // ancestor tables
        List< string > ctes = new();

        // Every CTE lists the same columns in the same order, with NULL where a table lacks one.
        // UNION ALL matches by position, so a column added to one CTE must be added at the same
        // place in all of them.
        if (needsL1Table)
        {
            ctes.Add(
$@"l1 AS ( -- L1Media
SELECT
    'L1' {locationAlias}, 
    AutoId, NULL L1Id, NULL L2Id, NULL L3Id, ID, NULL barcodeId, Children, MediaType, NULL DisplayOrder, 
    Name, NULL BatesNumber, Filename, RelativePath, RegisteredFrom, NULL SourceId, NULL SourceType, 
    NULL WaitSeconds, NULL SplitScreenId, Flags, CreatedBy, CreatedOn, ModifiedBy, ModifiedOn, Options, AdmittedOn, 
    NULL Start, NULL stop, NULL PGLN, NULL firstpgln, NULL lastpgln, NULL maxlinetime, NULL highlighterid, NULL xmlid, 
    NULL Deponent, NULL DepositionDate, NULL LinesPerPage
FROM 
    L1Media
)");
        }

        if (needsCoreL2Table)
        {
            ctes.Add(
$@"l2 AS ( -- L2Media
SELECT
    'L2' {locationAlias}, 
    AutoId, l1id, NULL L2Id, NULL L3Id, NULL ID, BarcodeId, Children, MediaType, DisplayOrder, 
    Name, BatesNumber, Filename, RelativePath, NULL RegisteredFrom, SourceId, SourceType,         
    WaitSeconds, NULL SplitScreenId, Flags, CreatedBy, CreatedOn, ModifiedBy, ModifiedOn, Options, AdmittedOn, 
    NULL Start, NULL stop, NULL PGLN, NULL firstpgln, NULL lastpgln, NULL maxlinetime, NULL highlighterid, NULL xmlid, 
    NULL Deponent, NULL DepositionDate, NULL LinesPerPage
FROM 
    L2Media
)");
        }

        if (needsCoreL3Table)
        {
            ctes.Add(
$@"l3 AS ( -- L3Media
SELECT
    'L3' {locationAlias}, 
    AutoId, NULL l1id, L2Id, NULL L3Id, NULL ID, BarcodeId, Children, MediaType, DisplayOrder, 
    Name, NULL BatesNumber, Filename, NULL RelativePath, NULL RegisteredFrom, SourceId, SourceType, 
    NULL WaitSeconds, SplitScreenId, Flags, CreatedBy, CreatedOn, ModifiedBy, ModifiedOn, Options, NULL AdmittedOn, 
    NULL Start, NULL stop, NULL PGLN, NULL firstpgln, NULL lastpgln, NULL maxlinetime, NULL highlighterid, NULL xmlid, 
    NULL Deponent, NULL DepositionDate, NULL LinesPerPage
FROM
    L3Media
)                 ");
        }

        if (needsCoreL4Table)
        {
            ctes.Add(
$@"l4 AS ( -- L4Media
SELECT
    'L4' {locationAlias}, 
    AutoId, NULL l1id, NULL L2Id, L3Id, NULL ID, BarcodeId, Children, MediaType, DisplayOrder, 
    Name, NULL BatesNumber, Filename, NULL RelativePath, NULL RegisteredFrom, SourceId, SourceType, 
    NULL WaitSeconds, NULL SplitScreenId, Flags, CreatedBy, CreatedOn, ModifiedBy, ModifiedOn, Options, NULL AdmittedOn,  
    Start, NULL stop, NULL PGLN, NULL firstpgln, NULL lastpgln, NULL maxlinetime, NULL highlighterid, NULL xmlid, 
    NULL Deponent, NULL DepositionDate, NULL LinesPerPage
FROM
    L4Media
)");
        }

        // SourceId is a dotted id string. Appending '.0.0.0' guarantees three separators, so
        // missing parts parse as 0, and SQLite's substr(x, 0, n) yields the n-1 characters before
        // the dot. Example: '12.34' becomes '12.34.0.0.0', giving l1id 12, l2id 34, l3id 0.
        if (needsSceneSourcesTable)
        {
            ctes.Add(
$@"l2_SourceIds AS ( -- Scene source Ids
SELECT
    AutoId, sourcetype,
                 CAST (substr(SourceId || '.0.0.0', 0,
                        instr(SourceId || '.0.0.0', '.')) AS INTEGER)                   l1id,
           CAST(substr(substr(SourceId || '.0.0.0',
                        instr(SourceId || '.0.0.0', '.')+1), 0,
                 instr(substr(SourceId || '.0.0.0',
                        instr(SourceId || '.0.0.0', '.')+1), '.')) AS INTEGER)          l2id,
    CAST(substr(substr(substr(SourceId || '.0.0.0',
                        instr(SourceId || '.0.0.0', '.')+1),
                 instr(substr(SourceId || '.0.0.0',
                        instr(SourceId || '.0.0.0', '.')+1), '.')+1), 0,
          instr(substr(substr(SourceId || '.0.0.0',
                        instr(SourceId || '.0.0.0', '.')+1),
                 instr(substr(SourceId || '.0.0.0',
                        instr(SourceId || '.0.0.0', '.')+1), '.')+1), '.')) AS INTEGER) l3id
FROM 
    L2Media
WHERE 
    MediaType IN (14, 6, 16) 
    AND SourceType IN (
        4, 7, 5, 
        8, 13, 10
    ) 
    AND SourceId IS NOT NULL
)");
        }

        // Takes only the first entry of each Options array, tagging SharedTreatments rows
        // sharedtype 7 and SharedClips rows 8; absent entries give NULL and are dropped. No
        // padding is added here, and l3id is everything after the second dot, so '3.4.5' yields 3,
        // 4, 5.
        if (needsAnnotSourcesTable)
        {
            ctes.Add(
$@"l3_SharedL3Ids AS ( -- Annotation split-screen Ids (clips and treatments)
WITH shared AS (
    SELECT 
    AutoId, 
    7 sharedtype,
    json_extract(Options, '$.SharedTreatments[0]') shared_id
    FROM 
    L3Media
    WHERE 
    MediaType IN (7, 8) 
    AND Options is not NULL
    UNION ALL 
    SELECT 
    AutoId, 
    8 sharedtype,
    json_extract(Options, '$.SharedClips[0]') shared_id
    FROM 
    L3Media
    WHERE 
    MediaType IN (7, 8) 
    AND Options is not NULL
)
SELECT
    AutoId,  sharedtype,
           cast(substr(shared_id, 0, instr(shared_id, '.')) AS INTEGER) l1id,
    cast(substr(substr(shared_id,    instr(shared_id, '.') + 1), 0,
          instr(substr(shared_id,    instr(shared_id, '.') + 1), '.')) AS INTEGER) l2id,
    cast(substr(substr(shared_id,    instr(shared_id, '.') + 1),
          instr(substr(shared_id,    instr(shared_id, '.') + 1), '.') + 1) AS INTEGER) l3id
FROM 
    shared
WHERE 
    shared_id is not NULL
)");
        }

        // Same SourceId parsing as l2_SourceIds, for L4 rows with mediatype 11 and sourcetype 4, 7
        // or 8.
        if (needsL4SourcesTable)
        { 
            ctes.Add(
$@"l4_SourceIds AS ( -- linked media ids
SELECT 
    AutoId, sourcetype,
                 CAST (substr(SourceId || '.0.0.0', 0,
                        instr(SourceId || '.0.0.0', '.')) AS INTEGER)                   l1id,
           CAST(substr(substr(SourceId || '.0.0.0',
                        instr(SourceId || '.0.0.0', '.')+1), 0,
                 instr(substr(SourceId || '.0.0.0',
                        instr(SourceId || '.0.0.0', '.')+1), '.')) AS INTEGER)          l2id,
    CAST(substr(substr(substr(SourceId || '.0.0.0',
                        instr(SourceId || '.0.0.0', '.')+1),
                 instr(substr(SourceId || '.0.0.0',
                        instr(SourceId || '.0.0.0', '.')+1), '.')+1), 0,
          instr(substr(substr(SourceId || '.0.0.0',
                        instr(SourceId || '.0.0.0', '.')+1),
                 instr(substr(SourceId || '.0.0.0',
                        instr(SourceId || '.0.0.0', '.')+1), '.')+1), '.')) AS INTEGER) l3id
FROM 
    L4Media
WHERE 
    MediaType IN (11) 
    AND SourceType IN (4, 7, 8) 
    AND SourceId IS NOT NULL
)");
        }

        // Limit rows fill the start, stop, page-line, highlighter and xml columns that the media
        // CTEs leave NULL.
        if (needsLimitTable)
        {
            ctes.Add(
$@"lim AS ( -- Limits (for segments and clips)
SELECT
    'Li' {locationAlias}, 
    AutoId, NULL L1Id, l2Id, L3Id, NULL ID, NULL BarcodeId, NULL Children, NULL MediaType, NULL DisplayOrder, 
    NULL name, NULL BatesNumber, NULL Filename, NULL RelativePath, NULL RegisteredFrom, NULL SourceId, NULL sourcetype, 
    NULL waitseconds, NULL splitscreenId, flags, NULL createdby, NULL createdon, NULL modifiedby, NULL modifiedon, NULL options, NULL admittedon, 
    start, stop, NULL pgln, firstPgln, lastpgln, maxlineTime, highlighterId, xmlid, NULL Deponent, NULL DepositionDate, NULL LinesPerPage
FROM
    Limits
)");
        }

        // Transcript rows link to their L1 row through L1Id and supply Filename, the page-line
        // range, Deponent, DepositionDate and LinesPerPage.
        if (needsTranscriptsTable)
        {
            ctes.Add(
$@"tr AS ( -- Transcripts (for depositions)
SELECT
    'Tr' {locationAlias}, 
    AutoId, L1Id, NULL l2Id, NULL L3Id, NULL ID, NULL BarcodeId, NULL Children, NULL MediaType, NULL DisplayOrder, 
    NULL name, NULL BatesNumber, Filename, NULL RelativePath, NULL RegisteredFrom, NULL SourceId, NULL sourcetype, 
    NULL waitseconds, NULL splitscreenId, NULL flags, NULL createdby, NULL createdon, NULL modifiedby, NULL modifiedon, NULL options, NULL admittedon, 
    NULL start, NULL stop, NULL pgln, firstPgln, lastpgln, NULL  maxlineTime, NULL highlighterId, NULL xmlid, 
    Deponent, DepositionDate, LinesPerPage
FROM
    Transcripts
)");
        }

        // DISTINCT drops rows fetched by more than one part, such as an L1 row requested directly
        // and also named as a scene or L4 source.
        return
$@"SELECT DISTINCT * FROM (
  WITH
    {ctes.Join(",")}
  {sqlParts.Join(Str.Nl + "UNION ALL" + Str.Nl)}
)";
    }

    #region Bulk Helper Functions

    /// <summary>
    /// Edits databaseIds in place. Empty ids and ids with fewer than minPartCount parts are
    /// removed, with i stepped back so the next entry is not skipped. Before each deeper id, its
    /// ancestors after the previous entry are inserted. The previous entry bounds that walk only if
    /// it is the id's parent or sibling; otherwise the walk starts from Empty.
    /// </summary>
    private static void FillAncestorIds(List<DatabaseId> databaseIds,
        int minPartCount = 1)
    {
        for (int i = 0; i < databaseIds.Count; i++)
        {
            DatabaseId key = databaseIds[i];
            if (key.IsEmpty ||
                key.Count < minPartCount) // remove empty/invalid ids
            {
                databaseIds.RemoveAt(i);
                i--;
            }
            else if (key.Count > minPartCount)
            {
                // see if the previous id can be a sibling or parent of this id
                DatabaseId previousId = i > 0 ? databaseIds[i - 1] : DatabaseId.Empty;
                bool isParent = previousId.IsParentOf(key);
                bool isSibling = previousId.Parent == key.Parent;
                if (!isParent && !isSibling)
                {
                    previousId = DatabaseId.Empty;
                }

                // get ancestors between our id and stopAfterId
                IReadOnlyArray<DatabaseId> intermediateIds = DatabaseId.GetIntermediateIds(previousId, key);
                if (intermediateIds.Count > 0)
                {
                    // Inserting at i pushes key forward, and the loop continues into the inserted
                    // entries, visiting each with its new predecessor.
                    databaseIds.InsertRange(i, 
                        intermediateIds.Where(j => j.Count >= minPartCount));
                }
            }
        }
    }

    /// <summary>
    /// Builds a new list of the valid ids with their ancestors placed before each key, using the
    /// same parent-or-sibling rule. The input list is also sorted and deduplicated in place.
    /// </summary>
    private static List<DatabaseId> IncludeAncestorIds(
        List<DatabaseId> databaseIds,
        int minPartCount = 1)
    {
        List<DatabaseId> output = new(databaseIds.Count * 2);
        DatabaseId lastId = DatabaseId.Empty;
        databaseIds.Sort();
        databaseIds.Dedupe();
        foreach (DatabaseId key in databaseIds)
        {
            // remove empty ids
            // remove invalid ids
            if (key.IsEmpty ||
                key.Count < minPartCount)
            {
                continue;
            }
            if (key.Count > minPartCount)
            {
                // see if the previous id can be a sibling or parent of this id
                bool isParent = lastId.IsParentOf(key);
                bool isSibling = key.Parent == lastId.Parent;
                if (!isParent && !isSibling)
                {
                    lastId = DatabaseId.Empty;
                }
                // get ancestors between our id and stopAfterId
                IReadOnlyArray<DatabaseId> ancestors = DatabaseId.GetIntermediateIds(lastId, key);
                if (ancestors.Count > 0)
                {
                    // BinarySearch relies on output staying in sort order. A negative result means
                    // the ancestor is not yet present, so ancestors shared by neighbouring keys
                    // are added once.
                    output.AddRange(ancestors.Where(j => j.Count >= minPartCount &&
                        output.BinarySearch(j) < 0));
                }
            }
            output.Add(key);
            // Only kept keys become lastId, so a skipped id never bounds the next walk.
            lastId = key;
        }
        return output;
    }

    /// <summary>
    /// Appends each valid id and its intermediate ancestors to toFill and leaves databaseIds
    /// unchanged. No parent or sibling check is made: each walk starts from the previous entry,
    /// whatever it is. The final sort and dedupe also cover anything toFill already held.
    /// </summary>
    private static void FillIntermediateIds(IReadOnlyList<DatabaseId> databaseIds,
        List<DatabaseId> toFill,
        int minPartCount = 1,
        bool doNotSortAndDedupe = false)
    {
        DatabaseId lastAncestor = DatabaseId.Empty;
        foreach (DatabaseId key in databaseIds)
        {
            // skip empty ids
            // skip invalid ids
            if (key.IsEmpty || key.Count < minPartCount)
            {
                // Skipped ids still become lastAncestor, so the next walk starts from them.
                lastAncestor = key;
                continue;
            }
            if (key.Count > minPartCount)
            {
                // get ancestors between our id and stopAfterId
                IReadOnlyArray<DatabaseId> ancestors =
                    DatabaseId.GetIntermediateIds(lastAncestor, key);
                if (ancestors.Count > 0)
                {
                    toFill.AddRange(ancestors.Where(j => j.Count >= minPartCount));
                }
            }
            toFill.Add(key);
            lastAncestor = key;
        }

        if (!doNotSortAndDedupe)
        {
            toFill.Sort();
            toFill.Dedupe();
        }
    }

    /// <summary>
    /// Uses SQLite's 'LIMIT offset,count' form: Begin 20 and Length 10 give 'LIMIT 20,10', skipping
    /// 20 rows and returning up to 10. A null range, a negative Begin or a Length of int.MaxValue
    /// gives an empty string, meaning no limit.
    /// </summary>
    private static string GetLimitClause(RangeI? resultRange)
    {
        string limitClause = string.Empty;
        if (resultRange.HasValue &&
            resultRange.Value.Begin >= 0 &&
            resultRange.Value.Length < int.MaxValue)
        {
            limitClause = $"LIMIT {resultRange.Value.Begin},{resultRange.Value.Length}";
        }

        return limitClause;
    }

    #endregion // Bulk Helpers
}
