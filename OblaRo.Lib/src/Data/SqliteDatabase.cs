namespace OblaRo.Data;

using System.Data;
using System.Data.SQLite;
using System.Diagnostics;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Models;
using OblaRo.Settings;
using OblaRo.Threading;

/// <summary>
/// sqlite implementation of <see cref="ISqliteDatabase"/>
/// </summary>
[ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(ISqliteDatabase))]
public class SqliteDatabase : SqlFileDatabase, ISqliteDatabase
{
    public SqliteDatabase(string path, DatabaseSettings settings, IDataContext dataContext)
        : base(path, settings, new SqliteExpressionProvider(), dataContext)
    {
        // Read and write transactions use different isolation levels, kept in these inherited
        // properties.
        ReadIsolationLevel = IsolationLevel.ReadCommitted;
        WriteIsolationLevel = IsolationLevel.Serializable;
    }

    /// <summary>
    /// Asks the connection for its current journal mode and maps SQLite's mode name onto
    /// DatabaseJournalMode; an unknown name throws, and every failure goes through HandleError
    /// before it is rethrown.
    /// </summary>
    public override DatabaseJournalMode GetJournalMode(IDbConnection conn)
    {
        try
        {
            using IDbCommand cmd = conn.CreateCommand();
            cmd.CommandText = $"PRAGMA journal_mode";
            // Upper-casing makes the match independent of how SQLite spells the mode, e.g. 'wal'
            // becomes 'WAL'.
            string mode = cmd.ExecuteScalar()!.ToString()!.ToUpperInvariant();

            if (mode == "WAL")
            {
                return DatabaseJournalMode.WriteAheadLog;
            }

            if (mode == "TRUNCATE")
            {
                return DatabaseJournalMode.Truncate;
            }

            if (mode == "PERSIST")
            {
                return DatabaseJournalMode.Persist;
            }

            if (mode == "DELETE")
            {
                return DatabaseJournalMode.Delete;
            }

            if (mode == "MEMORY")
            {
                return DatabaseJournalMode.Memory;
            }

            if (mode == "OFF")
            {
                return DatabaseJournalMode.Off;
            }

            throw new Exception($"Unknown journal mode: {mode}");
        }
        catch (Exception ex)
        {
            // HandleError throws its own exception for SQLite codes it knows; only when it returns
            // does the bare throw rethrow the original exception with its stack trace.
            HandleError(ex, null, false, false);
            throw;
        }
    }

    public override void SetJournalMode(IDbConnection conn, DatabaseJournalMode journalMode)
    {
        try
        {
            using IDbCommand cmd = conn.CreateCommand();
            cmd.CommandText = $"PRAGMA journal_mode={Expr.JournalMode(journalMode)}";
            cmd.ExecuteNonQuery();
        }
        catch (Exception ex)
        {
            HandleError(ex, null, false, false);
            throw;
        }
    }

    /// <summary>
    /// This override and the Select, Update, Insert and Delete overrides below add only error
    /// translation; the transaction's IsRetryAllowed decides whether a busy or read error is marked
    /// as not retryable.
    /// </summary>
    public override int Count(
        ITransaction txn,
        IRecordSource source,
        IRecordFilter filter,
        CancellationToken token)
    {
        try
        {
            return base.Count(txn, source, filter, token);
        }
        catch (Exception ex)
        {
            HandleError(ex, source, txn.IsRetryAllowed, false);
            throw;
        }
    }

    public override Dictionary<int, int> SelectMaxByParentKey(
        ITransaction txn,
        IChildSource source,
        string fieldNameMax,
        int[] parentKeys,
        CancellationToken token)
    {
        try
        {
            return base.SelectMaxByParentKey(txn, source, fieldNameMax, parentKeys, token);
        }
        catch (Exception ex)
        {
            HandleError(ex, source, txn.IsRetryAllowed, false);
            throw;
        }
    }

    public override Dictionary<int, int> SelectCountByParentKey(
        ITransaction txn,
        IChildSource source,
        int[] parentKeys,
        CancellationToken token)
    {
        try
        {
            return base.SelectCountByParentKey(txn, source, parentKeys, token);
        }
        catch (Exception ex)
        {
            HandleError(ex, source, txn.IsRetryAllowed, false);
            throw;
        }
    }

    public override Dictionary<int, TValue> SelectFieldByPrimaryKey<TValue>(
         ITransaction txn,
         IRecordSource source,
         string fieldName,
         IRecordRange range,
         CancellationToken token)
    {
        try
        {
            return base.SelectFieldByPrimaryKey<TValue>(txn, source, fieldName, range, token);
        }
        catch (Exception ex)
        {
            HandleError(ex, source, txn.IsRetryAllowed, false);
            throw;
        }
    }

    public override IReadOnlyArray<IRecord> Select(
        ITransaction txn,
        IRecordSource source,
        IRecordRange range,
        IExecutionStatus status)
    {
        try
        {
            return base.Select(txn, source, range, status);
        }
        catch (Exception ex)
        {
            HandleError(ex, source, txn.IsRetryAllowed, false);
            throw;
        }
    }

    /// <summary>
    /// The try covers only the call that creates the sequence; exceptions raised later while the
    /// caller enumerates it do not pass through HandleError here.
    /// </summary>
    public override IAsyncEnumerable<IRecord> SelectAsync(
        ITransaction txn,
        IRecordSource source,
        IRecordRange range,
        IExecutionStatus status)
    {
        try
        {
            return base.SelectAsync(txn, source, range, status);
        }
        catch (Exception ex)
        {
            HandleError(ex, source, txn.IsRetryAllowed, false);
            throw;
        }
    }

    public override IReadOnlyArray<IRecord> Update(
        ITransaction txn,
        IRecordSource source,
        IReadOnlyArray<IRecord> records,
        CancellationToken token)
    {
        try
        {
            return base.Update(txn, source, records, token);
        }
        catch (Exception ex)
        {
            // Passing isWrite turns an I/O error into a DatabaseWriteException whose default
            // message refers to the source.
            HandleError(ex, source, txn.IsRetryAllowed, isWrite: true);
            throw;
        }
    }

    public override IReadOnlyArray<IRecord> Insert(
        ITransaction txn,
        IRecordSource source,
        IReadOnlyArray<IRecord> records,
        CancellationToken token)
    {
        try
        {
            return base.Insert(txn, source, records, token);
        }
        catch (Exception ex)
        {
            HandleError(ex, source, txn.IsRetryAllowed, isWrite: true);
            throw;
        }
    }

    public override void Delete(
        ITransaction txn,
        IRecordSource source,
        IReadOnlyArray<int> primaryKeys,
        CancellationToken token)
    {
        try
        {
            base.Delete(txn, source, primaryKeys, token);
        }
        catch (Exception ex)
        {
            HandleError(ex, source, txn.IsRetryAllowed, isWrite: true);
            throw;
        }
    }

    public override ITransaction? BeginTransaction(
        DatabaseAccess access,
        bool disallowRetries = false,
        int? userId = null,
        int? transactionId = null)
    {
        try
        {
            return base.BeginTransaction(access, disallowRetries, userId, transactionId);
        }
        catch (Exception ex)
        {
            // No transaction exists yet, so retry permission comes from the disallowRetries
            // argument instead of a transaction's IsRetryAllowed.
            HandleError(ex, null, !disallowRetries, isWrite: false);
            throw;
        }
    }

    public override void CommitTransaction(ITransaction txn)
    {
        try
        {
            base.CommitTransaction(txn);
        }
        catch (Exception ex)
        {
            // A commit failure is treated as a write error, so I/O failures here become
            // DatabaseWriteException.
            HandleError(ex, null, txn.IsRetryAllowed, isWrite: true);
            throw;
        }
    }

    /// <summary>
    /// Reads the table schema on a new read-only connection and returns true at the first row whose
    /// name column equals columnName, ignoring case; a table that does not exist returns no rows
    /// and so gives false.
    /// </summary>
    public override bool HasColumn(IRecordSource source, string columnName, CancellationToken token)
    {
        try
        {
            using IDbConnection conn = Connect(DatabaseAccess.ReadOnly);
            using IDbCommand cmd = conn.CreateCommand();
            cmd.CommandText = $"PRAGMA table_info({source.Location})";
            using IDataReader reader = cmd.ExecuteReader();

            while (reader.Read())
            {
                object name = reader["name"];
                if (string.Equals(name?.ToString(), columnName, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }
        catch (Exception ex)
        {
            // Schema checks are always reported as retryable reads, whatever transaction may be
            // running.
            HandleError(ex, source, canRetry: true, isWrite: false);
            throw;
        }
    }

    public override void AddTextColumn(
        IRecordSource source,
        string columnName,
        int? length,
        CancellationToken token)
    {
        try
        {
            base.AddTextColumn(source, columnName, length, token);
        }
        catch (Exception ex)
        {
            // Adding a column is always reported as a retryable write; the same holds for the
            // other column additions below.
            HandleError(ex, source, canRetry: true, isWrite: true);
            throw;
        }
    }

    public override void AddIntegerColumn(
        IRecordSource source,
        string columnName,
        bool nullable,
        int? defaultValue,
        CancellationToken token)
    {
        try
        {
            base.AddIntegerColumn(source, columnName, nullable, defaultValue, token);
        }
        catch (Exception ex)
        {
            HandleError(ex, source, canRetry: true, isWrite: true);
            throw;
        }
    }

    public override void AddDateTimeColumn(IRecordSource source, string columnName, CancellationToken token)
    {
        try
        {
            base.AddDateTimeColumn(source, columnName, token);
        }
        catch (Exception ex)
        {
            HandleError(ex, source, canRetry: true, isWrite: true);
            throw;
        }
    }

    /// <summary>
    /// Builds a pooled connection for Path after rewriting Windows path forms that SQLite cannot
    /// open; FailIfMissing makes a missing file an error instead of creating an empty database.
    /// </summary>
    protected override IDbConnection CreateConnection(DatabaseAccess access)
    {
        if (Path is null)
        {
            throw new InvalidOperationException("No path is set.");
        }

        // SQLITE does not support extended unicode paths

        string path = Path;

        if (Globals.Platform.Runtime.IsWindows)
        {
            // Drops the extended-length prefix, e.g. \\?\C:\cases\case.db becomes
            // C:\cases\case.db.
            if (path.StartsWith(@"\\?\"))
            {
                path = path.Substring(4);
            }

            // A path that starts with two backslashes but not four gets two more, e.g.
            // \\server\share\case.db becomes \\\\server\share\case.db.
            if (path.StartsWith(@"\\") && !path.StartsWith(@"\\\\") && !path.StartsWith(@"\\\\"))
            {
                path = $@"\\{path}";
            }
        }

        path = FileManager.PreparePath(path, PathPrepareFlags.PreferShortNames);

        // BusyTimeout and DefaultTimeout of 1 keep lock waits and command timeouts minimal, so
        // contention shows up quickly as Busy errors that HandleError turns into
        // DatabaseBusyException. A negative CacheSize is SQLite's way of giving the cache size in
        // kibibytes instead of pages. Read-only access opens the file read-only.
        var b = new SQLiteConnectionStringBuilder
        {
            FailIfMissing = true,
            Pooling = true,
            DataSource = path,
            BusyTimeout = 1,
            DefaultTimeout = 1,
            CacheSize = -50000,
            JournalMode = Settings.JournalMode.ToSqliteMode(),
            ReadOnly = access == DatabaseAccess.ReadOnly
        };

        return new SQLiteConnection(b.ToString());
    }

    protected override IDbDataParameter CreateParameter()
    {
        return new SQLiteParameter();
    }

    /// <summary>
    /// Returns a disposable that ends the watch. Until it is disposed, a background task checks the
    /// token every 100 ms and calls Cancel on the command once cancellation is requested; the
    /// resulting Interrupt error is left alone by HandleError, so callers rethrow the original
    /// exception.
    /// </summary>
    protected override IDisposable WatchForCancellation(IDbCommand cmd, CancellationToken token)
    {
        var disposer = new Disposer();
        var sqlCmd = cmd as SQLiteCommand;
        // A command that is not a SQLiteCommand, or that has no connection, throws before any
        // watch starts.
        if (sqlCmd?.Connection is null)
        {
            throw new InvalidOperationException("Connection is not SQLite.");
        }

        // A token that can never be cancelled needs no polling task, so the unused disposer is
        // returned at once.
        if (!token.CanBeCanceled)
        {
            return disposer;
        }

        // Faults in the polling task are passed to HandleFaulted under the background-operation
        // log aspect.
        Task.Run(
            () =>
            {
                while (!disposer.IsDisposed)
                {
                    if (token.IsCancellationRequested)
                    {
                        try
                        {
                            // An InvalidOperationException from Cancel is swallowed, and the loop
                            // still ends.
                            sqlCmd.Cancel();
                        }
                        catch (InvalidOperationException)
                        {
                        }

                        break;
                    }

                    Thread.Sleep(100);
                }

                return;
            },
            token).HandleFaulted(LogAspect.Tasks_BackgroundOperation);

        return disposer;
    }

    /// <summary>
    /// Rebuilds the database by piping sqlite3's .recover output into a new file, then renames the
    /// damaged file to a free .original name and moves the recovered file into its place. Progress
    /// reaches 0.5 once recovery ends, and OnRecoveryComplete gets a sub-status for the rest.
    /// </summary>
    public override void Recover(IExecutionStatus status)
    {
        status.Message = "Starting sqlite recovery";

        string sqlitePath = System.IO.Path.Combine(
            FileManager.Paths.InstallFolder,
            $"sqlite-{Globals.Platform.Runtime.GetArchitectureName(includePrefix: true)}");

        string sqliteExe = FileManager.PreparePath(
            "sqlite3",
            PathPrepareFlags.IsExecutable);

        string databasePath = Path!;
        string ext = System.IO.Path.GetExtension(databasePath);
        string baseDbPath = System.IO.Path.Combine(
            System.IO.Path.GetDirectoryName(databasePath)!,
            System.IO.Path.GetFileNameWithoutExtension(databasePath));

        // For case.db the names asked for are case.recovered.db and case.original.db, passed
        // through GetFirstAvailableFilePath.
        string recoveredFile = FileManager.GetFirstAvailableFilePath(
            $"{baseDbPath}.recovered{ext}");
        string originalFile = FileManager.GetFirstAvailableFilePath(
            $"{baseDbPath}.original{ext}");

        string fileName = "cmd.exe";

        var output = string.Empty;

        // cmd.exe runs the pipe: the first sqlite3 writes out SQL that rebuilds the readable data,
        // and the second runs that SQL into the recovered file.
        var psi = new ProcessStartInfo(fileName)
        {
            Arguments = $"/C {sqliteExe} \"{databasePath}\" \".recover\" | {sqliteExe} \"{recoveredFile}\""
        };

        status.Message = $"> {fileName} {psi.Arguments}";

        Process? process = default;
        psi.RedirectStandardInput = true;
        // Both streams are redirected so they can be read while the hidden window runs, and stderr
        // can serve as the failure message.
        psi.RedirectStandardOutput = true;
        psi.RedirectStandardError = true;
        psi.WindowStyle = ProcessWindowStyle.Hidden;
        psi.UseShellExecute = false;
        psi.CreateNoWindow = true;

        psi.WorkingDirectory = sqlitePath;
        try
        {
            process = Process.Start(psi);

            StreamReader reader = process!.StandardOutput;
            StreamReader errors = process!.StandardError;
            // Stdout and stderr are drained concurrently, so a full pipe on either cannot block the
            // child process.
            Task<string> outputTask = reader.ReadToEndAsync();
            Task<string> errorsTask = errors.ReadToEndAsync();

            // Cancellation is checked on every one-second poll while the process runs. Kill is
            // called on every one-second poll until the process exits.
            while (!process.WaitForExit(1000))
            {
                if (status.CancellationToken.IsCancellationRequested)
                {
                    process.Kill();
                }
            }

            // Kill ends only cmd.exe; the sqlite3 processes it started may still hold the pipes, so
            // after a cancel the reads are not awaited.
            if (!status.CancellationToken.IsCancellationRequested)
            {
                outputTask.Wait();
                // Only stderr is kept; stdout is awaited but thrown away, and stderr becomes the
                // error text if no recovered file appears.
                output = errorsTask.Result;
            }
        }
        finally
        {
            // Close releases the process handle and streams, whether the run succeeded, failed or
            // was cancelled.
            process?.Close();
        }

        // A cancel throws here, after the process is closed and before any file is moved.
        status.ThrowIfCancellationRequested();

        status.Message = "Cleaning up";

        // Success is judged only by whether the recovered file exists, not by an exit code.
        if (!FileManager.IsFile(recoveredFile))
        {
            throw new Exception($"The recovery process failed: {output}");
        }

        status.PercentComplete = 0.5f;

        // Subclasses get the recovered file before it replaces the database, with a sub-status
        // from status.ToRange(0.5f).
        OnRecoveryComplete(recoveredFile, status.ToRange(0.5f));

        // The damaged file is moved first, so if the second move fails a copy of the original
        // still exists under its .original name.
        if (FileManager.IsFile(databasePath))
        {
            // backup the original failed file
            File.Move(databasePath, originalFile);
        }

        // use the recovered database
        File.Move(recoveredFile, databasePath);
        status.Message = "Recovery complete";
    }

    /// <summary>
    /// Hook for subclasses, called with the recovered file path; it does nothing by default.
    /// </summary>
    protected virtual void OnRecoveryComplete(string recoveredPath, IExecutionStatus status)
    {
    }

    public override void Optimize(DatabaseOptimizationOptions options, IExecutionStatus status)
    {
        if (options is null)
        {
            options = DatabaseOptimizationOptions.Full();
        }

        try
        {
            using IDbConnection conn = Connect(DatabaseAccess.Unspecified);
            using IDbCommand cmd = conn.CreateCommand();
            // The watcher can interrupt this shared command when the status token is cancelled,
            // and it is disposed when the method exits.
            using var watcher = WatchForCancellation(cmd, status.CancellationToken);
            // https://sqlite.org/pragma.html#pragma_optimize
            // https://sqlite.org/cli.html#enabling_optimizations

            if (options.Vacuum)
            {
                if (!options.Silent)
                {
                    status.Message = "> VACUUM;";
                }

                cmd.CommandText = "VACUUM";
                object? result = cmd.ExecuteScalar();

                if (!options.Silent)
                {
                    status.Message = result?.ToString() ?? string.Empty;
                }

                status.PercentComplete += 0.5f;
            }

            if (options.AnalysisLimit == DatabaseAnalysisLimit.Quick)
            {
                if (!options.Silent)
                {
                    status.Message = "> PRAGMA analysis_limit = 400;";
                }

                cmd.CommandText = "PRAGMA analysis_limit = 400";
                cmd.ExecuteNonQuery();

                if (!options.Silent)
                {
                    status.Message = "> PRAGMA optimize;";
                }

                cmd.CommandText = "PRAGMA optimize";
                cmd.ExecuteNonQuery();
            }
            else if (options.AnalysisLimit != DatabaseAnalysisLimit.None)
            {
                if (!options.Silent)
                {
                    status.Message = "> ANALYZE;";
                }

                cmd.CommandText = "ANALYZE";
                using IDataReader reader = cmd.ExecuteReader();
                // The second column of each result row becomes the status message, unless Silent
                // is set.
                while (reader.Read())
                {
                    if (!options.Silent)
                    {
                        string summary = reader[1].ToString() ?? string.Empty;
                        status.Message = summary;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Optimization failures are reported as retryable writes.
            HandleError(ex, null, canRetry: true, isWrite: true);
            throw;
        }
    }

    /// <summary>
    /// Translates a SQLite exception by throwing a typed database exception. It returns without
    /// throwing for non-SQLite exceptions, for Interrupt and for codes it does not handle, and the
    /// caller then rethrows the original. The log flag only controls logging, and every call in
    /// this class leaves it false.
    /// </summary>
    protected virtual void HandleError(Exception e, IRecordSource? source, bool canRetry, bool isWrite = false, bool log = false)
    {
        if (log)
        {
            Log.Error(e.Message, LogAspect.IO_Database, e.ToString());
        }

        if (e is not SQLiteException sqlex)
        {
            return;
        }

        // Interrupt is what WatchForCancellation's Cancel produces, so it is not translated.
        if (sqlex.HasResultCode(SQLiteErrorCode.Interrupt))
        {
            return;
        }

        // Busy becomes DatabaseBusyException, marked as not retryable when canRetry is false.
        if (sqlex.HasResultCode(SQLiteErrorCode.Busy))
        {
            throw new DatabaseBusyException(sqlex, !canRetry);
        }

        if (sqlex.HasResultCode(SQLiteErrorCode.Corrupt))
        {
            throw new DatabaseCorruptException(sqlex);
        }

        if (sqlex.HasResultCode(SQLiteErrorCode.IoErr))
        {
            string message = isWrite ? DatabaseWriteException.GetDefaultMessage(source) : DatabaseReadException.GetDefaultMessage();
            // Only one hint is added, and the drive hint wins over the path-length hint.
            if (IsLocationPossiblyTheProblem(SQLiteErrorCode.IoErr))
            {
                message += Str.Nl2 + "If this problem persists, try moving your case to a folder on your system drive (such as your desktop).";
            }
            else if (IsPathLengthPossiblyTheProblem(SQLiteErrorCode.IoErr))
            {
                message += Str.Nl2 + "If this problem persists, try moving your case to a folder with a shorter path (such as your desktop).";
            }

            if (isWrite)
            {
                throw new DatabaseWriteException(message, sqlex);
            }

            throw new DatabaseReadException(message, sqlex, !canRetry);
        }

        if (sqlex.HasResultCode(SQLiteErrorCode.Error_Retry))
        {
            throw new DatabaseException("An unknown database error occurred.", canRetry, sqlex.ErrorCode);
        }

        if (sqlex.HasResultCode(SQLiteErrorCode.ReadOnly))
        {
            // The SQLite message is kept when the file could be made writable, so a retry can
            // succeed.
            string? message = sqlex.Message;

            // If the database file cannot be made writable, the OS is treated as blocking access
            // and a permission message replaces the SQLite one.
            if (!FileManager.TrySetReadOnly(false, Path))
            {
                // The database is read-only from the perspective of the OS
                message = $"Unable to save to the case database.{Str.Nl2}Please ensure that you have write permission to the case folder.";
            }

            throw new DatabaseException(message, canRetry, sqlex.ErrorCode);
        }
    }

    /// <summary>
    /// SQLite I/O errors can be caused by the case being stored off the system drive while the desktop is on it.
    /// </summary>
    private bool IsLocationPossiblyTheProblem(SQLiteErrorCode errorCode)
    {
        if (errorCode != SQLiteErrorCode.IoErr)
        {
            return false;
        }

        if (Globals.Platform.Runtime.IsWindows)
        {
            // Only drive C: counts here; the result is true when DesktopFolder is on C: but the
            // database path, with or without the extended-length prefix, is not.
            string check = "C:";
            bool isSystemDrive = DataContext.FileManager.Paths.DesktopFolder.StartsWith(check, StringComparison.OrdinalIgnoreCase);
            bool isDesktopDrive = Path is not null
                && (Path.StartsWith(check, StringComparison.OrdinalIgnoreCase)
                    || Path.StartsWith(@"\\?\" + check, StringComparison.OrdinalIgnoreCase));
            return isSystemDrive && !isDesktopDrive;
        }

        return false;
    }

    /// <summary>
    /// SQLite is notoriously sensitive to long paths
    /// </summary>
    private bool IsPathLengthPossiblyTheProblem(SQLiteErrorCode errorCode)
    {
        if (errorCode != SQLiteErrorCode.IoErr)
        {
            return false;
        }

        if (Globals.Platform.Runtime.IsWindows)
        {
            // Compares the raw path length with Constants.Windows.MaxPath; a null Path compares as
            // false.
            return Path?.Length > Constants.Windows.MaxPath;
        }

        return false;
    }
}

/// <summary>
/// Maps the application's database enums onto System.Data.SQLite enums; a value the switch does not
/// handle reaches Guard.ThrowUnexpected, and the fallback return after it is used only if that call
/// does not throw.
/// </summary>
public static class SqliteExtensions
{
    public static SynchronizationModes ToSqliteMode(this DatabaseSynchronizationMode mode)
    {
        switch (mode)
        {
            case DatabaseSynchronizationMode.Normal:
                return SynchronizationModes.Normal;
            case DatabaseSynchronizationMode.Full:
                return SynchronizationModes.Full;
            case DatabaseSynchronizationMode.Off:
                return SynchronizationModes.Off;
        }

        Guard.ThrowUnexpected(nameof(ToSqliteMode));
        return SynchronizationModes.Normal;
    }

    public static SQLiteJournalModeEnum ToSqliteMode(this DatabaseJournalMode mode)
    {
        switch (mode)
        {
            case DatabaseJournalMode.Default:
                return SQLiteJournalModeEnum.Default;
            case DatabaseJournalMode.Delete:
                return SQLiteJournalModeEnum.Delete;
            case DatabaseJournalMode.Persist:
                return SQLiteJournalModeEnum.Persist;
            case DatabaseJournalMode.Off:
                return SQLiteJournalModeEnum.Off;
            case DatabaseJournalMode.Truncate:
                return SQLiteJournalModeEnum.Truncate;
            case DatabaseJournalMode.Memory:
                return SQLiteJournalModeEnum.Memory;
            case DatabaseJournalMode.WriteAheadLog:
                return SQLiteJournalModeEnum.Wal;
        }

        Guard.ThrowUnexpected(nameof(ToSqliteMode));
        return SQLiteJournalModeEnum.Delete;
    }

    public static bool HasResultCode(this SQLiteException ex, SQLiteErrorCode code)
    {
        // Matches either the exact extended result code or its primary code after masking, e.g.
        // the extended code BusySnapshot masks down to Busy.
        return ex.ResultCode == code || (ex.ResultCode & SQLiteErrorCode.NonExtendedMask) == code;
    }
}
