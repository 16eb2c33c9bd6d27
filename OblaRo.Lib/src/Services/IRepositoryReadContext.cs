/*
 * Read side of a repository session. It finds records, ids, paths, counts and summaries by
 * DatabaseId, primary key or filter, and it has loaders that fill in children, descendants and
 * associated records on records the caller already holds. Most calls are async and take a
 * CancellationToken or an IExecutionStatus. The Select family either returns an array, fills a
 * RecordList the caller supplies, or streams through IAsyncEnumerable. The context also acts as a
 * media finder through the IFindMedia alias of IMediaFinder.
 */
using IFindMedia = OblaRo.Data.IMediaFinder;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Models;
using OblaRo.Threading;

namespace OblaRo.Services;

public interface IRepositoryReadContext : IFindMedia, IRepositoryContext
{
    Task<bool> Exists(IRecord record);
    Task<IReadOnlyArray<IRecord>> FindRecords(IReadOnlyArray<DatabaseId> databaseIds, CancellationToken token = default);
    Task<IReadOnlyArray<IRecord>> FindRecords(IRecordSearchOptions options, CancellationToken token = default);
    /// <summary>
    /// Maps int primary keys within one source to DatabaseIds, which the other finders here take as
    /// input.
    /// </summary>
    Task<IReadOnlyArray<DatabaseId>> FindDatabaseIds(IRecordSource source, IReadOnlyArray<int> primaryKeys,
        CancellationToken token = default);
    
    Task<IMediaSummary> FindMediaSummary(IReadOnlyArray<DatabaseId> ids, CancellationToken token = default);
    Task<IReadOnlyArray<MediaDatabaseKey>> FindAttachmentDatabaseIds(IReadOnlyArray<DatabaseId> ids, CancellationToken token = default);
    Task<IReadOnlyArray<DatabaseId>> FindDescendantDatabaseIds(IReadOnlyArray<DatabaseId> ancestorIds, CancellationToken token = default);
    /// <summary>
    /// includeAttachmentDescendants defaults to false, so callers must opt in to the wider search.
    /// </summary>
    Task<IReadOnlyArray<DatabaseId>> FindDatabaseIdsHavingAttachments(IReadOnlyArray<DatabaseId> attachmentIds, bool includeAttachmentDescendants = false, CancellationToken token = default);
    Task<IReadOnlyArray<DatabaseId>> FindOwnedAttachmentDatabaseIdsByScene(IReadOnlyArray<DatabaseId> scriptOrSceneIds, CancellationToken token = default);
    Task<IReadOnlyArray<DatabaseId>> FindTreatmentPrimaryKeysBySharedTreatmentAncestor(IReadOnlyArray<DatabaseId> ancestorIds, CancellationToken token = default);
    Task<IReadOnlyArray<Notebook>> FindNotebooks(Notebook parent, IExecutionStatus? status = null);
    /// <summary>
    /// Returns a dictionary keyed by DatabaseId with int values, unlike the array-returning finders
    /// around it.
    /// </summary>
    Task<Dictionary<DatabaseId, int>> FindSceneIdsByHighlighter(IReadOnlyArray<int> highlighterIds, CancellationToken token = default);
    Task<IReadOnlyArray<IScriptRecord>> FindScripts(MediaType scriptMediaType, IExecutionStatus? status = null);
    Task<IReadOnlyArray<ISceneRecord>> FindScenes(IScriptRecord parent, IExecutionStatus? status = null);
    
    Task<IReadOnlyArray<string>> FindPaths(IReadOnlyArray<DatabaseId> ids, CancellationToken token = default);
    Task<IReadOnlyArray<IRecordWithAttachment>> FindRecordsHavingAttachment(IReadOnlyList<DatabaseId> attachmentIds, bool includeDescendants = false);
    
    /// <summary>
    /// These loaders return a plain Task, so anything they load can surface only through the
    /// records passed in.
    /// </summary>
    Task LoadAssociatedRecords(IReadOnlyList<IRecord> records);
    Task LoadChildren(IReadOnlyList<IParentRecord> records, CancellationToken token = default);
    Task LoadDescendants(IReadOnlyList<IParentRecord> records, bool includeAttachmentDescendants, CancellationToken token = default);
    Task<int> Count(IRecordSource source, IRecordFilter? filter = null);
    Task<int> GetChildCount(IParentRecord parent);
    Task<IDictionary<MediaType, int>> CountDescendants(IReadOnlyArray<IRecord> records, IExecutionStatus status);
    
    Task<IReadOnlyArray<TRecord>> Select<TRecord>(IRecordRange? range = null) where TRecord : class, IRecord;
    Task<IReadOnlyArray<TRecord>> Select<TRecord>(IRecordRange? range, IExecutionStatus status) where TRecord : class, IRecord;
    /// <summary>
    /// Fills the caller's RecordList instead of returning a new array.
    /// </summary>
    Task Select<TRecord>(RecordList<TRecord> results, IRecordRange? range = null) where TRecord : class, IRecord;
    Task<IReadOnlyArray<IRecord>> Select(IRecordSource source, IRecordRange range);
    Task<IReadOnlyArray<IRecord>> Select(IRecordSource source, IRecordRange range, IExecutionStatus status);
    /// <summary>
    /// Yields records one at a time through IAsyncEnumerable instead of collecting them into an
    /// array first.
    /// </summary>
    IAsyncEnumerable<IRecord> SelectAsync(IRecordSource source, IRecordRange range, IExecutionStatus status);
    Task<IReadOnlyArray<IChildRecord>> SelectChildren(IParentRecord parent, IRecordRange range, IExecutionStatus status);
    Task<IReadOnlyArray<IChildRecord>> SelectChildren(IParentRecord parent, IRecordRange? range = null);
    Task<IReadOnlyArray<int>> SelectPrimaryKeys<TRecord>(IRecordRange? range = null) where TRecord : class, IRecord;       
    /// <summary>
    /// Both return dictionaries keyed by primary key; the second narrows the lookup to the given
    /// Bates numbers.
    /// </summary>
    Task<Dictionary<int, string>> SelectRootMediaIdsByPrimaryKey(CancellationToken token = default);
    Task<Dictionary<int, string>> SelectBatesNumbersByPrimaryKey(IReadOnlyArray<string> batesNumbers, CancellationToken token = default);
}
