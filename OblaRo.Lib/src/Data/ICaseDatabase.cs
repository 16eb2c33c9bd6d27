/*
 * Extends IFileDatabase with case-specific queries and maintenance. The Select methods and
 * UpdateChildCounts take the caller's ITransaction first and an optional CancellationToken last,
 * so several reads can share one transaction and long reads can be cancelled. Lookups usually run
 * in two steps: a SelectIds overload turns search options or int ids into DatabaseId keys, and
 * Select then loads records for those keys. AddTable, RecreateIndices, CheckHealth and
 * PurgeCaseActivity take no transaction; the last three report progress through an
 * IExecutionStatus.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using OblaRo.Collections;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Threading;

namespace OblaRo.Data;

public interface ICaseDatabase : IFileDatabase
{
    /// <summary>
    /// Searches with options and returns search result entries, unlike the overload below, which
    /// maps int ids within one record source to DatabaseId keys.
    /// </summary>
    IReadOnlyArray<RecordSearchResult> SelectIds(ITransaction txn, IRecordSearchOptions options, CancellationToken token = default);

    IReadOnlyArray<DatabaseId> SelectIds(ITransaction txn, IRecordSource source, IReadOnlyArray<int> ids, CancellationToken token = default);

    /// <summary>
    /// Loads the records for the given keys, such as those produced by the SelectIds overloads.
    /// </summary>
    IReadOnlyArray<IRecord> Select(ITransaction txn, IReadOnlyArray<DatabaseId> keys, CancellationToken token = default);

    IReadOnlyArray<MediaDatabaseKey> SelectAttachmentIds(ITransaction txn, IReadOnlyArray<DatabaseId> keys, CancellationToken token = default);

    IReadOnlyArray<DatabaseId> SelectDescendantIds(ITransaction transaction, IRecordSource source, IReadOnlyArray<int> keys, CancellationToken token = default);

    IReadOnlyArray<DatabaseId> SelectIdsHavingAttachment(ITransaction transaction, IReadOnlyArray<DatabaseId> attachmentIds, bool includeAttachmentDescendants = false, CancellationToken token = default);

    IReadOnlyArray<DatabaseId> SelectDepoDescendantIdsByScene(ITransaction txn, IReadOnlyArray<DatabaseId> scriptOrSceneIds, CancellationToken token = default);

    IReadOnlyArray<DatabaseId> SelectAnnotationRecordIdsBySharedL1Id(ITransaction transaction, IReadOnlyArray<DatabaseId> ancestorIds, CancellationToken token = default);

    /// <summary>
    /// Returns one combined TimeSpan for the whole key array rather than a value per key.
    /// </summary>
    TimeSpan SelectDuration(ITransaction txn, IReadOnlyArray<DatabaseId> keys, CancellationToken token = default);

    IReadOnlyArray<IDesignationSummary> SelectDesignationSummaries(ITransaction txn, IReadOnlyArray<DatabaseId> scriptOrSceneIds, CancellationToken token = default);

    IReadOnlyArray<ISegmentSummary> SelectSegmentSummaries(ITransaction txn, IReadOnlyArray<DatabaseId> ids, CancellationToken token = default);

    IReadOnlyArray<string> SelectPaths(ITransaction txn, IReadOnlyArray<DatabaseId> ids, ICasePaths casePaths, CancellationToken token = default);

    /// <summary>
    /// Returns a Dictionary keyed by DatabaseId, unlike most selects here, which return read-only
    /// arrays.
    /// </summary>
    Dictionary<DatabaseId, int> SelectSceneIdsByHighlighterId(ITransaction txn, IReadOnlyArray<int> highlighterIds, CancellationToken token = default);

    Dictionary<MediaType, int> SelectDescendantCounts(ITransaction txn, MediaType l1MediaType, IReadOnlyArray<int> keys, CancellationToken token = default);

    IReadOnlyArray<int> UpdateChildCounts(ITransaction txn, IRecordSource source, IReadOnlyArray<int> parentPrimaryKeys, CancellationToken token = default);

    IReadOnlyArray<DatabaseId> SelectNotebookKeys(ITransaction txn, IReadOnlyArray<int> ids, CancellationToken token = default);

    /// <summary>
    /// parent defaults to null, so it can be left out.
    /// </summary>
    IReadOnlyArray<Notebook> SelectNotebooksWithAttachments(ITransaction txn, Notebook parent = null, CancellationToken token = default);

    IReadOnlyArray<ISceneRecord> SelectScenesWithAttachments(ITransaction txn, IScriptRecord parent, CancellationToken token = default);

    IReadOnlyArray<IScriptRecord> SelectScripts(ITransaction txn, MediaType scriptMediaType, CancellationToken token = default);

    void AddTable(RecordSourceLocation location);

    void RecreateIndices(IReadOnlyArray<RecordSourceLocation> sources, IExecutionStatus status);

    /// <summary>
    /// In the DatabaseHealthCheckLevel enum QuickCheck and Default are both 0 and RecordCounts and
    /// Full are both 3, so a call with Full passes the same value as one with RecordCounts.
    /// </summary>
    DatabaseHealthInfo CheckHealth(DatabaseHealthCheckLevel level, bool silent, IExecutionStatus status);

    /// <summary>
    /// threshold is nullable, so null can be passed in place of a date.
    /// </summary>
    void PurgeCaseActivity(DateTime? threshold, IExecutionStatus status);

    IRecordSources RecordSources { get; }
}
