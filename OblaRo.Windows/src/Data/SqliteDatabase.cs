using System;
using System.Data;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Threading;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.IO;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Threading;

namespace OblaRo.Windows.Data
{
	[ServiceRegistration(ServiceInstanceScope.Transient, typeof(ISqliteDatabase))]
	public class SqliteDatabase : SqlFileDatabase, ISqliteDatabase
	{
		public SqliteDatabase(string path, DatabaseSettings settings, IDataContext dataContext)
			: base(path, settings, dataContext)
		{
			// Only one read can happen at a time,
			// and it will block until write finishes.
			this.ReadIsolationLevel = IsolationLevel.ReadCommitted;

			// The entire database must be locked during a write.
			this.WriteIsolationLevel = IsolationLevel.Serializable;
		}

		public override DatabaseJournalMode GetJournalMode()
		{
			try
			{
				using var connection = this.Connect(DatabaseAccess.ReadWrite);
				using var cmd = connection.CreateCommand();
				cmd.CommandText = "PRAGMA journal_mode";
				// Upper-cased so the comparison below does not depend on the case SQLite reports
				// the mode in.
				string mode = cmd.ExecuteScalar().ToString().ToUpperInvariant();
				if (mode ==   "WAL")		return DatabaseJournalMode.Wal;
				if (mode ==   "TRUNCATE")	return DatabaseJournalMode.Truncate;
				if (mode ==   "PERSIST")	return DatabaseJournalMode.Persist;
				if (mode ==   "DELETE")		return DatabaseJournalMode.Delete;
				// Modes not listed here (such as MEMORY or OFF) are reported as an error rather
				// than guessed at.
				throw new Exception("Unknown journal mode: " + mode);
			}
			catch (SQLiteException ex)
			{
				this.HandleError(ex, null, false, false);
				throw;
			}
		}

		public override void SetJournalMode(DatabaseJournalMode journalMode)
		{
			try
			{
				using var connection = this.Connect(DatabaseAccess.ReadWrite);
				using var cmd = connection.CreateCommand();
				cmd.CommandText = "PRAGMA journal_mode=" + journalMode.ToSqliteMode();
				cmd.ExecuteNonQuery();
			}
			catch (SQLiteException ex)
			{
				this.HandleError(ex, null, false, false);
				throw;
			}
		}

		public override int Count(ITransaction txn, IRecordSource source, IRecordFilter filter, CancellationToken token)
		{
			try
			{
				return base.Count(txn, source, filter, token);
			}
			catch (SQLiteException ex)
			{
				// Read operations pass isWrite = false, so an I/O error becomes a
				// DatabaseReadException; the write overrides below pass true.
				this.HandleError(ex, source, txn.IsRetryAllowed, false);
				throw;
			}
		}

		public override System.Collections.Generic.Dictionary<int, int> SelectMaxByParentKey(ITransaction txn, IChildSource source, string fieldNameMax, int[] parentKeys, CancellationToken token)
		{
			try
			{
				return base.SelectMaxByParentKey(txn, source, fieldNameMax, parentKeys, token);
			}
			catch (SQLiteException ex)
			{
				this.HandleError(ex, source, txn.IsRetryAllowed, false);
				throw;
			}
		}

		public override System.Collections.Generic.Dictionary<int, int> SelectCountByParentKey(ITransaction txn, IChildSource source, int[] parentKeys, CancellationToken token)
		{
			try
			{
				return base.SelectCountByParentKey(txn, source, parentKeys, token);
			}
			catch (SQLiteException ex)
			{
				this.HandleError(ex, source, txn.IsRetryAllowed, false);
				throw;
			}
		}

		public override System.Collections.Generic.Dictionary<int, TValue> SelectFieldByPrimaryKey<TValue>(ITransaction txn, IRecordSource source, string fieldName, IRecordRange range, CancellationToken token)
		{
			try
			{
				return base.SelectFieldByPrimaryKey<TValue>(txn, source, fieldName, range, token);
			}
			catch (SQLiteException ex)
			{
				this.HandleError(ex, source, txn.IsRetryAllowed, false);
				throw;
			}
		}

		public override IReadOnlyArray<IRecord> Select(ITransaction txn, IRecordSource source, IRecordRange range, IExecutionStatus? status)
		{
			try
			{
				return base.Select(txn, source, range, status);
			}
			catch (SQLiteException ex)
			{
				this.HandleError(ex, source, txn.IsRetryAllowed, false);
				throw;
			}
		}

		public override System.Collections.Generic.IAsyncEnumerable<IRecord> SelectAsync(ITransaction txn, IRecordSource source, IRecordRange range, IExecutionStatus? status)
		{
			try
			{
				// Only exceptions thrown while the enumerable is created are caught here; errors
				// raised later, during enumeration, bypass HandleError.
				return base.SelectAsync(txn, source, range, status);
			}
			catch (SQLiteException ex)
			{
				this.HandleError(ex, source, txn.IsRetryAllowed, false);
				throw;
			}
		}

		public override IReadOnlyArray<IRecord> Update(ITransaction txn, IRecordSource source, IReadOnlyArray<IRecord> records, CancellationToken token)
		{
			try
			{
				return base.Update(txn, source, records, token);
			}
			catch (SQLiteException ex)
			{
				this.HandleError(ex, source, txn.IsRetryAllowed, true);
				throw;
			}
		}

		public override IReadOnlyArray<IRecord> Insert(ITransaction txn, IRecordSource source, IReadOnlyArray<IRecord> records, CancellationToken token)
		{
			try
			{
				return base.Insert(txn, source, records, token);
			}
			catch (SQLiteException ex)
			{
				this.HandleError(ex, source, txn.IsRetryAllowed, true);
				throw;
			}
		}

		public override void Delete(ITransaction txn, IRecordSource source, IReadOnlyArray<int> primaryKeys, CancellationToken token)
		{
			try
			{
				base.Delete(txn, source, primaryKeys, token);
			}
			catch (SQLiteException ex)
			{
				this.HandleError(ex, source, txn.IsRetryAllowed, true);
				throw;
			}
		}

		public override ITransaction BeginTransaction(DatabaseAccess access, bool disallowRetries = false, int? userId = null, int? transactionId = null)
		{
			try
			{
				return base.BeginTransaction(access, disallowRetries, userId, transactionId);
			}
			catch (SQLiteException ex)
			{
				// Retry is allowed unless the caller explicitly disallowed it, because no
				// transaction exists yet to ask.
				this.HandleError(ex, null, !disallowRetries, false);
				throw;
			}
		}

		public override void CommitTransaction(ITransaction txn)
		{
			try
			{
				base.CommitTransaction(txn);
			}
			catch (SQLiteException ex)
			{
				this.HandleError(ex, null, txn.IsRetryAllowed, true);
				throw;
			}
		}

		public override string GetLastIdExpression()
		{
			// SQLite doesn't not allow the "SELECT INTO <table variable>" syntax, so we have to do it this way
			return "last_insert_rowid()";
		}

		public override bool HasColumn(IRecordSource source, string columnName, CancellationToken token)
		{
			try
			{
				using var connection = this.Connect(DatabaseAccess.ReadOnly);
				using var cmd = connection.CreateCommand();
				cmd.CommandText = "PRAGMA table_info(" + source.Location + ")";
				using var reader = cmd.ExecuteReader();
				while (reader.Read())
				{
					var name = reader["name"]?.ToString();
					// Compared case-insensitively to match how SQLite treats column names.
					if (String.Equals(name, columnName, StringComparison.OrdinalIgnoreCase))
					{
						return true;
					}
				}

				return false;
			}
			catch (SQLiteException ex)
			{
				this.HandleError(ex, source, true, false);
				throw;
			}
		}

		public override void AddTextColumn(IRecordSource source, string columnName, int? length, CancellationToken token)
		{
			try
			{
				base.AddTextColumn(source, columnName, length, token);
			}
			catch (SQLiteException ex)
			{
				this.HandleError(ex, source, true, true);
				throw;
			}
		}

		public override void AddIntegerColumn(IRecordSource source, string columnName, bool nullable, int? defaultValue, CancellationToken token)
		{
			try
			{
				base.AddIntegerColumn(source, columnName, nullable, defaultValue, token);
			}
			catch (SQLiteException ex)
			{
				this.HandleError(ex, source, true, true);
				throw;
			}
		}

		public override void Recover(IExecutionStatus status)
		{
			status.Message = "Starting sqlite recovery";

			var installFolder	= FileManager.Paths.InstallFolder;
			var sqliteRoot		= System.IO.Path.Combine(installFolder, "Libraries", "sqlite-x64");
			var exePath			= "sqlite3.exe";
			var caseFilePath	= Path;
			var caseExtension	= System.IO.Path.GetExtension(caseFilePath);
			var caseBasePath	= System.IO.Path.Combine(System.IO.Path.GetDirectoryName(caseFilePath), System.IO.Path.GetFileNameWithoutExtension(caseFilePath));
			// The recovered copy sits next to the case file, for example "case.recovered.db", or
			// the next free variant of that name if it already exists.
			var sqlFilepath		= FileManager.GetFirstAvailableFilePath(caseBasePath + ".recovered" + caseExtension, null);

			// Back up the old file before replacing it
			var oldCasePath		= FileManager.GetFirstAvailableFilePath(caseBasePath + ".original" + caseExtension, null);

			Process? process = null;
			string recoveredFilePath;
			string stdErrString = "";
			string? processCommand = "cmd.exe";
			// Runs through cmd.exe because the pipe between the two sqlite3 invocations needs a
			// shell; the second sqlite3 replays the recovered SQL into a new database file.
			var processArgs = "/C "																// Run immediately then exit
								+ exePath														// Program
								+ " \"" + caseFilePath + "\""									// Path to db
								+ " \".recover\""												// Auto-recover
								+ " | " + exePath												// Pass result
								+ " \"" + sqlFilepath + "\"";									// to new sql file
			var processInfo = new ProcessStartInfo(processCommand, processArgs);
			status.Message = "> " + processCommand + " " + processInfo.Arguments;

			// Hide all parts
			// Docs: https://learn.microsoft.com/en-us/dotnet/api/system.diagnostics.processstartinfo
			processInfo.RedirectStandardInput	= true;
			processInfo.RedirectStandardOutput	= true;
			processInfo.RedirectStandardError	= true;
			processInfo.WindowStyle				= ProcessWindowStyle.Hidden;
			processInfo.UseShellExecute			= false;
			processInfo.CreateNoWindow			= true;
			// The bare "sqlite3.exe" is resolved from this folder, so the bundled x64 build is
			// used.
			processInfo.WorkingDirectory		= sqliteRoot;	// If not set, this will be the current directory
			try
			{
				// Start process and capture the command-line
				process = Process.Start(processInfo);
				var outputStream = process.StandardOutput;
				var errorStream = process.StandardError;

				// Grab the output while the process is running so the buffer doesn't get overwhelmed
				var stdOutTask = outputStream.ReadToEndAsync();
				var stdErrTask = errorStream.ReadToEndAsync();

				// Poll for process end, but if the user cancelled we'll kill it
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
					recoveredFilePath = stdOutTask.Result;
					stdErrString = stdErrTask.Result;
				}
			}
			finally
			{
				process?.Close();
			}

			// Update our status after cancellation
			status.ThrowIfCancellationRequested();
			status.Message = "Cleaning up";

			// Validate existence of the recovered sql file
			if (FileManager.IsFile(sqlFilepath) == false)
			{
				throw new Exception("The recovery process failed: " + stdErrString);
			}
			status.PercentComplete = 0.5f;

			// Update our caption so the user knows where we are in the task
			// Indicate that we're going to use the sql file
			OnRecoveryComplete(sqlFilepath, status.ToRange(0.5f));

			// Rename files, finally
			if (FileManager.IsFile(caseFilePath))
			{
				File.Move(caseFilePath, oldCasePath);
			}

			File.Move(sqlFilepath, caseFilePath);
			status.Message = "Recovery complete";
		}

		protected virtual void OnRecoveryComplete(string recoveredPath, IExecutionStatus status)
		{
		}

		public override void Optimize(DatabaseOptimizationOptions? options, IExecutionStatus status)
		{
			// When no options are given, a full optimisation is run.
			options = options ?? DatabaseOptimizationOptions.Full(false);
			try
			{
				using var connection = this.Connect(DatabaseAccess.ReadWrite);
				using var cmd = connection.CreateCommand();

				if (options.Vacuum)
				{
					// Vacuum returns incremental output for the progress bar
					// Source: http://stackoverflow.com/questions/7248330/how-to-get-progress-notification-from-vacuum-path-to-sqlite3
					if (!options.Silent) status.Message = "> VACUUM;";
					cmd.CommandText = "VACUUM";
					var result = cmd.ExecuteScalar();
					if (!options.Silent) status.Message = result?.ToString();
					// Adds half of the progress range; the analysis step does not report further
					// progress.
					status.PercentComplete += 0.5f;
				}

				// ANALYZE reorders the indexes per-table for minimal scans per query.
				// It may require a lot of time for very large databases in some cases,
				// so give the user the option to limit the number of indexed fields to search.
				// analysis_limit is technically only used with PRAGMA optimize.
				// If that is used after running "PRAGMA analysis_level=400", it makes a VERY fast analysis and is recommended over simply ANALYZE.
				if (options.AnalysisLimit == DatabaseAnalysisLimit.Quick)
				{
					if (!options.Silent) status.Message = "> PRAGMA analysis_limit = 400;";
					cmd.CommandText = "PRAGMA analysis_limit = 400";
					cmd.ExecuteNonQuery();

					if (!options.Silent) status.Message = "> PRAGMA optimize;";
					cmd.CommandText = "PRAGMA optimize";
					cmd.ExecuteNonQuery();
				}
				// Full analysis unless analysis is turned off
				else if (options.AnalysisLimit != DatabaseAnalysisLimit.Off)
				{
					if (!options.Silent) status.Message = "> ANALYZE;";
					cmd.CommandText = "ANALYZE";
					using var reader = cmd.ExecuteReader();

					// ANALYZE returns incremental output for the progress bar
					while (reader.Read())
					{
						if (!options.Silent)
						{
							var message = reader[1].ToString();
							status.Message = message;
						}
					}
				}
			}
			catch (SQLiteException ex)
			{
				this.HandleError(ex, null, true, true);
				throw;
			}
		}

		protected override IDbDataParameter CreateParameter()
		{
			return new SQLiteParameter();
		}

		protected override IDbConnection CreateConnection(DatabaseAccess access)
		{
			var builder = new SQLiteConnectionStringBuilder();
			var actualPath = Path;

			// OC-1640: backslashes need to be doubled for sqlite to properly
			// access UNC paths. This isn't needed (and would break subsequent
			// access) for mapped drive paths.
			if (actualPath.StartsWith(@"\\") && actualPath.StartsWith(@"\\\\") == false)
			{
				actualPath = @"\\" + actualPath;
			}

			builder.FailIfMissing	= true;
			builder.Pooling			= true;
			builder.DataSource		= actualPath;
			// Both timeouts are kept very short, so lock contention quickly becomes a busy error
			// and is handed to the retry logic instead of blocking.
			builder.BusyTimeout		= 1;  // in case we're not using journal mode extensions
			builder.DefaultTimeout	= 1;  // in case we're not using journal mode extensions
			// A negative cache size is measured in KiB rather than pages, so this is roughly 50 MB
			// per connection.
			builder.CacheSize		= -50_000;  // 50 MB
			builder.JournalMode		= Settings.JournalMode.ToSqliteMode();
			// Every access level other than ReadWrite opens the file read-only.
			builder.ReadOnly		= (access != DatabaseAccess.ReadWrite);

			var connection = new SQLiteConnection(builder.ToString());
			return connection;
		}

		/// <summary>
		/// Rethrows the exception as a domain exception when its code is recognised; otherwise it
		/// returns normally and the caller rethrows the original exception.
		/// </summary>
		protected void HandleError(SQLiteException ex, IRecordSource? source, bool canRetry, bool isWrite)
		{
			if (ex.HasResultCode(SQLiteErrorCode.Busy))
			{
				// Database busy
				throw new DatabaseBusyException(ex, canRetry == false);
			}

			if (ex.HasResultCode(SQLiteErrorCode.Corrupt))
			{
				// Database corrupt
				throw new DatabaseCorruptException(ex);
			}

			if (ex.HasResultCode(SQLiteErrorCode.IoErr))
			{
				// Database inaccessible
				var innerMessage = isWrite ? DatabaseWriteException.GetDefaultMessage(source) : DatabaseReadException.GetDefaultMessage();
				if (IsPathPossiblyTheProblem(SQLiteErrorCode.IoErr))
				{
					innerMessage += Str.Nl2 + "If this problem persists, try moving your case to a folder on your system drive (such as your desktop).";
				}

				if (isWrite)    throw new DatabaseWriteException(innerMessage, ex);
				else            throw new DatabaseReadException(innerMessage, ex, canRetry == false);
			}

			if (ex.HasResultCode(SQLiteErrorCode.Error_Retry))
			{
				throw new DatabaseException("An unknown database error occurred.", canRetry, ex.ErrorCode);
			}

			if (ex.HasResultCode(SQLiteErrorCode.ReadOnly))
			{
				// The database is read only
				throw new DatabaseException(ex.Message, canRetry, ex.ErrorCode);
			}
		}

		private bool IsPathPossiblyTheProblem(SQLiteErrorCode errorCode)
		{
			if (errorCode == SQLiteErrorCode.IoErr)
			{
				const string appLocation = "C:";

				// The desktop folder stands in for the system drive, so the hint is only shown
				// when the case sits on a different drive.
				var appIsOnC = DataContext.FileManager.Paths.DesktopFolder.ToUpper().StartsWith(appLocation);
				var caseIsOnC = (Path?.ToUpper().StartsWith(appLocation) == true);

				return (appIsOnC && !caseIsOnC);
			}

			return false;
		}
	}
}
