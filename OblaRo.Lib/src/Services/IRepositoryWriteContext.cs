/*
 * Write side of a repository session. It inserts, updates, saves and deletes lists of records or
 * keys and refreshes child counts. Changes then go through CommitChanges.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Models;

namespace OblaRo.Services;

public interface IRepositoryWriteContext : IRepositoryContext
{
    Task UpdateChildCounts(IReadOnlyArray<DatabaseId> ids, CancellationToken token = default);
    Task<IReadOnlyArray<IRecord>> Insert(IReadOnlyList<IRecord> records);
    Task<IReadOnlyArray<IRecord>> Update(IReadOnlyList<IRecord> records);        
    Task<IReadOnlyArray<IRecord>> Save(IReadOnlyList<IRecord> records);
    Task Delete(IReadOnlyList<IRecord> record);
    Task Delete(IReadOnlyList<DatabaseId> keys);
    
    Task CommitChanges();
    /// <summary>
    /// This overload returns PendingRepositoryNotifications and takes a flag to suppress
    /// notifications, so the caller gets back what was held.
    /// </summary>
    Task<PendingRepositoryNotifications> CommitChanges(bool suppressNotifications);
}
