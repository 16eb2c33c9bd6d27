/*
 * Writes case activity log entries for executed commands, record changes and changes to the logged
 * aspects.
 */
using OblaRo.Commands;
using OblaRo.Models;

namespace OblaRo.Services;

public interface ICaseActivityLogger
{
    Task LogCommandExecution(ICommandBase command, DateTime executeBeginTimeUtc);
    Task LogRecordChange(IReadOnlyList<IRecord> records, RecordSourceOperation operation);
    /// <summary>
    /// Synchronous overload that takes the caller's database and transaction instead of returning a
    /// Task.
    /// </summary>
    void LogRecordChange(IReadOnlyList<IRecord> records, RecordSourceOperation operation, Data.ICaseDatabase database, Data.ITransaction txn);
    Task LogCaseActivityLogAspectsChange(
        IReadOnlyList<LogAspect> oldAspects,
        IReadOnlyList<LogAspect> newAspects);
}
