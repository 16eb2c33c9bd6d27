/*
 * Top-level data store contract. It combines record creation, source lookup, change notification
 * and async disposal. Callers get read or read-write contexts through async Open calls, each of
 * which takes a CancellationToken. Writes relate to a transaction queue that is started and
 * stopped explicitly, and the pending write backlog is exposed as both a flag and a count.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using OblaRo.Data;
using OblaRo.Messaging;
using OblaRo.Models;

namespace OblaRo.Services;

public interface IRepository : IRecordFactory, IAsyncDisposable, IRecordSourceProvider, INotify
{    
    Task StartTransactionQueue();
    Task StopTransactionQueue();

    Task<IRepositoryReadContext> OpenRead(CancellationToken token = default);
    /// <summary>
    /// Same as the overload above but with an added disallowRetries flag.
    /// </summary>
    Task<IRepositoryReadContext> OpenRead(bool disallowRetries, CancellationToken token = default);        
    Task<IRepositoryReadWriteContext> OpenReadWrite(CancellationToken token = default);
    RecordSource<TRecord> CreateRecordSource<TRecord>(string locationName) where TRecord : class, IRecord;

    bool HasPendingWriteTransactions { get; }
    int PendingWriteTransactionCount { get; }
    IChangeMessenger DataMessenger { get; }
    User User { get; }
}
