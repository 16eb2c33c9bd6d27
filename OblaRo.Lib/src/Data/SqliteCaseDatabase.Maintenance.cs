using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Humanizer;
using OblaRo.Collections;
using OblaRo.Diagnostics;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Threading;

namespace OblaRo.Data
{
    public partial class SqliteCaseDatabase : SqliteDatabase, ISqliteCaseDatabase
    {
        //=============================================================================
        // CheckHealth
        //-----------------------------------------------------------------------------

        public DatabaseHealthInfo CheckHealth (DatabaseHealthCheckLevel level, bool silent, IExecutionStatus status)
        {
            // Any exception that escapes the branches below goes to HandleError as a read failure
            // and is then rethrown. This includes cancellation raised by
            // ThrowIfCancellationRequested.
            try
            {
                using (var cn = Connect (DatabaseAccess.Unspecified))
                using (var cmd = cn.CreateCommand ())
                {
                    //--------------------------------------
                    // Perform integrity check based on our level of checking expectation

                    switch (level)
                    {
                        // The quick check stops at the first problem row. That row's text becomes
                        // the only message in a failed result, and later rows are not read.
                        case DatabaseHealthCheckLevel.QuickCheck:
                        {
                            if (!silent) status.Message = "> PRAGMA quick_check;";

                            cmd.CommandText = "PRAGMA quick_check";

                            try
                            {
                                using (var reader = cmd.ExecuteReader ())
                                {
                                    while (reader.Read ())
                                    {
                                        var message = ((IDataRecord)reader)[0].ToString ();

                                        // An empty value is also treated as no problem; a DBNull
                                        // cell turns into an empty string through ToString.
                                        if (message != "ok"
                                        &&  !string.IsNullOrEmpty (message))
                                            return new DatabaseHealthInfo (level, isOk: false,
                                                isPending: false, message);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                return new DatabaseHealthInfo (level, isOk: false,
                                    isPending: false, ex.Message);
                            }

                            // Reached when every row was "ok" or empty, including when the reader
                            // returned no rows.
                            return DatabaseHealthInfo.Ok (level);
                        }

                        // Every other level runs the full integrity check. Levels whose enum value
                        // is below RecordCounts stop after it; the rest go on to check each table.
                        default:
                        {
                            var messages = new List<string> ();
                            var isHealthy = true;

                            //------------------------------
                            // Database structure check
                            //
                            // PRAGMA integrity_check is very thorough but can take a bit of time.

                            if (!silent) status.Message = "> PRAGMA integrity_check;";

                            cmd.CommandText = "PRAGMA integrity_check";

                            try
                            {
                                using (var reader = cmd.ExecuteReader ())
                                {
                                    while (reader.Read ())
                                    {
                                        // Unlike the quick check, every problem row is collected,
                                        // so the result can list several issues.
                                        var message = ((IDataRecord)reader)[0].ToString ();

                                        if (message != "ok"
                                        &&  !string.IsNullOrEmpty (message))
                                        {
                                            messages.Add (message);

                                            if (!silent) status.Message = message;

                                            isHealthy = false;
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                messages.Add (ex.Message);

                                if (!silent) status.Message = ex.Message;

                                isHealthy = false;
                            }

                            var result = default(DatabaseHealthInfo);

                            // This relies on the numeric order of DatabaseHealthCheckLevel values.
                            if (level < DatabaseHealthCheckLevel.RecordCounts)
                            {
                                if (!isHealthy)
                                {
                                    if (!silent) status.Message = "Database has problems.";

                                    // Only reached with isHealthy false, so the result carries
                                    // every collected message.
                                    result = new DatabaseHealthInfo (level, isHealthy,
                                        isPending: false, messages.AsReadOnlyArray ());
                                }
                                else
                                {
                                    if (!silent) status.Message = "Database is healthy.";

                                    result = DatabaseHealthInfo.Ok (level);
                                }

                                return result;
                            }

                            // tableResults gets one entry per distinct record source location.
                            var tableResults = new List<DatabaseTableHealthInfo> ();
                            var mediaLocations = RecordSourceLocations.All;
                            // Progress is split into Count + 1 equal steps. With 4 locations the
                            // step is 0.2: progress starts at 0.2 after the database-wide check,
                            // rises 0.2 per table, and rises once more after the loop.
                            var progressIncrement = 1.0f / (mediaLocations.Count + 1);

                            status.PercentComplete = progressIncrement;

                            // Distinct means a location listed twice is checked only once, while
                            // the step size still comes from the full Count.
                            foreach (var mediaTable in mediaLocations.Distinct ())
                            {
                                var innerMessages = new List<string> ();
                                var innerIsHealthy = true;

                                status.ThrowIfCancellationRequested ();

                                //------------------------------
                                // Database structure check

                                if (!silent) status.Message = $"> PRAGMA integrity_check({mediaTable});";

                                cmd.CommandText = $"PRAGMA integrity_check({mediaTable});";

                                try
                                {
                                    using (var reader = cmd.ExecuteReader ())
                                    {
                                        while (reader.Read ())
                                        {
                                            // Problem rows for this table go only into
                                            // innerMessages; they are never added to the
                                            // database-wide messages list.
                                            var message = ((IDataRecord)reader)[0].ToString ();

                                            if (message != "ok"
                                            &&  !string.IsNullOrEmpty (message))
                                            {
                                                innerMessages.Add (message);

                                                innerIsHealthy = false;

                                                if (!silent) status.Message = message;
                                            }
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    innerMessages.Add (ex.Message);

                                    innerIsHealthy = false;

                                    if (!silent) status.Message = ex.Message;
                                }

                                //------------------------------
                                // Record count check

                                cmd.CommandText = CreateCountSql (mediaTable.ToString (), null);

                                var tableResult = default(DatabaseTableHealthInfo);

                                try
                                {
                                    // Convert.ToInt32 throws if the scalar is not numeric or does
                                    // not fit in an Int32. That case is handled below as an
                                    // unknown count.
                                    var count = Convert.ToInt32 (cmd.ExecuteScalar ());

                                    tableResult = new DatabaseTableHealthInfo (
                                        mediaTable, innerIsHealthy, recordCount: count,
                                        innerMessages.AsReadOnlyArray ());
                                }
                                catch (Exception ex)
                                {
                                    // A failed count marks the table unhealthy even when its
                                    // integrity check passed. The table result then records a null
                                    // count.
                                    innerMessages.Add (ex.Message);

                                    innerIsHealthy = false;

                                    if (!silent) status.Message = ex.Message;

                                    tableResult = new DatabaseTableHealthInfo (
                                        mediaTable, innerIsHealthy,
                                        recordCount: null,
                                        innerMessages.AsReadOnlyArray ());
                                }

                                if (!silent)
                                {
                                    if (tableResult.RecordCount.HasValue)
                                        status.Message = $"{mediaTable} table has {
                                            "record".ToQuantity (tableResult.RecordCount.Value)}.";
                                    else
                                        status.Message = $"{mediaTable} table has unknown record count.";

                                    status.Message = innerIsHealthy
                                        ? $"{mediaTable} table is healthy."
                                        : $"{mediaTable} table has problems.";
                                }

                                // Each table result is kept even when unhealthy, so the caller can
                                // see which tables failed.
                                tableResults.Add (tableResult);

                                status.PercentComplete += progressIncrement;
                            }

                            status.PercentComplete += progressIncrement;

                            //------------------------------
                            // Check if we should be representing "isHealthy"

                            if (tableResults.Any (t => !t.IsOk))
                                isHealthy = false;

                            if (!silent)
                            {
                                if (isHealthy)
                                    status.Message = "Database is healthy.";
                                else
                                    status.Message = "Database has problems.";
                            }

                            // This overload carries the per-table results and is used only for
                            // record-count levels and above.
                            return new DatabaseHealthInfo (
                                level,
                                tableResults.AsReadOnlyArray (),
                                isHealthy,
                                isPending: false,
                                messages.AsReadOnlyArray ());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are passed to HandleError as retryable reads before being rethrown.
                HandleError (ex, null, canRetry: true, isWrite: false);

                throw;
            }
        }

        //=============================================================================
        // Optimize
        //=============================================================================

        public override void Optimize (DatabaseOptimizationOptions options, IExecutionStatus status)
        {
            // Passing null options requests full optimization.
            if (options == null)
                options = DatabaseOptimizationOptions.Full ();

            // modified collects whether the attachment purge or the child-count rebuild changed
            // anything. PurgeOrphanedRecords returns nothing, so it does not contribute.
            var modified = false;

            try
            {
                // All purge and child-count work shares one transaction, which is committed only
                // after every enabled step has finished.
                using (var txn = BeginTransaction (DatabaseAccess.Unspecified))
                {
                    if (options.PurgeOrphanedRecords) PurgeOrphanedRecords (txn, options.Silent, status.ToRange (0.15f));

                    // The attachment purge deletes records and then updates their parents' child
                    // counts, so it must run inside the transaction passed to it.
                    if (options.PurgeInvalidRecords) modified |= PurgeRecordsWithInvalidAttachments (txn, options.Silent, status.ToRange (0.15f));

                    if (options.RebuildChildCounts)
                    {
                        // Each call rebuilds the child counts for one record source and returns a
                        // number. If the sum over the four sources is greater than zero, modified
                        // is set.
                        var l1Media = UpdateChildCounts (txn, DataContext.RecordSources.L1Media);
                        var l2Media = UpdateChildCounts (txn, DataContext.RecordSources.L2Media);
                        var l3Media = UpdateChildCounts (txn, DataContext.RecordSources.L3Media);
                        var notebooks = UpdateChildCounts (txn, DataContext.RecordSources.Notebooks);

                        // Report back if any children had counts modified or rebuilt

                        modified |= (l1Media + l2Media + l3Media + notebooks) > 0;
                    }

                    // Report status as half done

                    status.PercentComplete = 0.5f;

                    // The commit comes before base.Optimize, so the base optimizer sees the purged
                    // data and runs outside this transaction.
                    base.CommitTransaction (txn);
                }
            }
            catch (Exception exception)
            {
                HandleError (exception, null, canRetry: true, isWrite: true);

                throw;
            }

            // The base step gets the second half of the progress range. Its exceptions are not
            // routed through this method's HandleError.
            base.Optimize (options, status.ToRange (0.5f));
        }

        //=============================================================================
        // RecreateIndices
        //-----------------------------------------------------------------------------
        // Especially for databases that have moved through repeated recovery processes,
        // the master_sql (in sqlite_schema) for the index fields may be blank, rendering
        // the indices useless. This command simply re-creates the indices for the given
        // media tables.

        public void RecreateIndices (IReadOnlyArray<RecordSourceLocation> sources, IExecutionStatus status)
        {
            try
            {
                using (var cn = Connect (DatabaseAccess.Unspecified))
                using (var cmd = cn.CreateCommand ())
                {
                    // As in CheckHealth, progress uses Count + 1 steps: one per source and one for
                    // ANALYZE.
                    var progressIncrement = 1.0f / (sources.Count + 1);

                    status.PercentComplete = 0.0f;
                    status.Message = "Reindexing database...";

                    // Duplicate sources are rebuilt once. Cancellation is checked only between
                    // sources, never during a source's own statements.
                    foreach (var source in sources.Distinct ())
                    {
                        status.ThrowIfCancellationRequested ();

                        status.Message = $"Reindexing database ({source})";

                        // The static overload reuses this command for its DROP and CREATE
                        // statements. They run on the plain connection, with no transaction.
                        RecreateIndices (source, cmd);

                        status.PercentComplete += progressIncrement;
                    }

                    status.Message = "Optimizing database...";

                    // ANALYZE refreshes SQLite's query-planner statistics so the rebuilt indices
                    // are taken into account.
                    cmd.CommandText = "ANALYZE";

                    status.ThrowIfCancellationRequested ();

                    // The ANALYZE command runs under WatchForCancellation with the status token.
                    using (WatchForCancellation (cmd, status.CancellationToken))
                        cmd.ExecuteNonQuery ();

                    status.PercentComplete += progressIncrement;
                }
            }
            catch (Exception exception)
            {
                HandleError (exception, null, canRetry: true, isWrite: true);

                throw;
            }
        }

        //=============================================================================
        // PurgeCaseActivity
        //=============================================================================

        public void PurgeCaseActivity (DateTime? threshold, IExecutionStatus status)
        {
            // A null threshold becomes DateTime.MinValue, so only rows dated at or before that
            // minimum are deleted.
            threshold = threshold ?? DateTime.MinValue;

            try
            {
                using (var txn = BeginTransaction (DatabaseAccess.Unspecified))
                {
                    GetDb (txn, out IDbConnection cn, out IDbTransaction dbTransaction);

                    using (var cmd = dbTransaction.CreateCommand ())
                    {
                        const string arg_threshold = "@threshold";
                        
                        // The comparison is inclusive, and the threshold is bound as a parameter
                        // rather than written into the SQL text.
                        cmd.CommandText = "DELETE FROM Activity WHERE ActivityOn <= " + arg_threshold;

                        cmd.Parameters.Add (
                                CreateParameter (
                                        arg_threshold,
                                        new DataValue (threshold.Value)));

                        // Cancellation is checked once before the delete starts; after that, the
                        // command runs under WatchForCancellation.
                        status.ThrowIfCancellationRequested ();

                        using (WatchForCancellation (cmd, status.CancellationToken))
                        {
                            cmd.ExecuteNonQuery ();
                        }

                        // The commit is skipped if the delete throws, so nothing is committed in
                        // that case.
                        CommitTransaction (txn);
                    }
                }
            }
            catch (Exception exception)
            {
                HandleError (exception, null, canRetry: true, isWrite: true);

                throw;
            }
        }

        //=============================================================================
        // Helpers
        //=============================================================================

        /// <summary>
        /// Called after database recovery, this method opens
        /// the recovered database using the current data context, upgrades the database if
        /// necessary and checks database health.
        /// </summary>
        /// <param name="recoveredPath">The fully rooted path to the recovered database.</param>
        /// <param name="status">The execution status.</param>
        protected override void OnRecoveryComplete (string recoveredPath, IExecutionStatus status)
        {
            // The base class runs first; the remaining steps open the recovered file through the
            // data context.
            base.OnRecoveryComplete (recoveredPath, status);

            // Recall that SqliteDatabase will attempt to open the container on OnRecoveryComplete,
            // and will DataContext.TryGetContainer (recoveredPath, false) once recovery has finished.
            // This sets off a chain reaction for SqliteCaseDatabase containers to test the database
            // for upgrades, health issues, etc.

            var settings = new DatabaseSettings ();
            // A new settings object with defaults is used, not this instance's settings.
            settings.SetDefaults ();

            // The following call opens the database and gives the system the opportunity
            // to perform upgrades on the database being opened.

            var database = (ICaseDatabase)DataContext.GetCaseDatabase (recoveredPath, settings);

            // At this point, we should be open, theoretically recovered and fully upgraded.
            // Let's run some checks to ensure our database isn't garbage.

            var isRecovered = false;

            // The upgrade and the record-count check only run if the integrity check passes;
            // otherwise isRecovered stays false.
            if (database.CheckHealth (DatabaseHealthCheckLevel.IntegrityCheck, silent: false,
                status).IsOk == true)
            {
                try
                {
                    // The act of opening the database will run any necessary upgrades; so by
                    // calling it here with the explicit expectation that an upgrade might
                    // be necessary, we simply drive home that the application wants this
                    // database functional (open and upgraded) for future work. If the upgrade
                    // process fails, we'll throw.

                    database.Upgrade (DataContext, ExecutionStatus.None);

                    // Check record counts (or whatever is a minimal check action)

                    isRecovered = database.CheckHealth (DatabaseHealthCheckLevel.RecordCounts,
                        silent: false, status).IsOk;
                }
                catch (Exception)
                {
                    // If the database can't be upgraded or tallied after being recovered,
                    // it's probably corrupt. So yes, we don't set "recovered" to true.
                    // Notice that we don't care about the inner exceptions caught.
                }
            }

            // The recovered file is deleted whenever recovery is not confirmed: the integrity
            // check failed, the upgrade or count check threw, or the counts reported problems.
            if (!isRecovered)
            {
                File.Delete (recoveredPath);

                throw new Exception ("The recovered database failed health check.");
            }
        }

        /// <summary>
        /// Returns true when at least one record was deleted, and false when nothing was found.
        /// </summary>
        private bool PurgeRecordsWithInvalidAttachments (
            ITransaction txn,
            bool silent,
            IExecutionStatus status)
        {
            // Collects references to L2 media records and notebooks whose attachments are missing.
            // Each reference carries a record type, a primary key and a parent.
            var l2Deletions = SelectMediaIdsHavingMissingAttachments (txn, status.CancellationToken);

            var notebookDeletions = SelectNotebookIdsHavingMissingAttachments (txn, status.CancellationToken);

            // Both lists are joined so the deletes and the parent updates below handle them
            // together.
            var deletions = l2Deletions.Concat (new[] { notebookDeletions });

            if (deletions.Count == 0)
                return false;

            if (!silent) status.Message = $"Found {deletions.Count} purgeable deletions.";

            // Parents of deleted records need their child counts refreshed. Parents that are
            // themselves being deleted are left out, and so are empty references. Except also
            // removes duplicates, so deleting L2 records 5 and 6 under L1 record 3 gives a single
            // parent, 3.
            var parents = deletions.Select (i => i.Parent).Except (deletions).Where (i => !i.IsEmpty).ToReadOnly ();
            // Grouping by record source allows one Delete call per table, each with all of that
            // table's keys.
            var groupedDeletions = deletions.GroupBy (i => ((IRecordSourceProvider)DataContext.RecordSources).GetSource (i.RecordType));

            foreach (var group in groupedDeletions)
            {
                var primaryKeys = group.SelectToArray (i => i.PrimaryKey).AsReadOnlyArray ();

                // Deletes run before the child-count updates so the counts no longer include the
                // removed children.
                Delete (txn, group.Key, primaryKeys, status.CancellationToken);
            }

            var groupedParents = parents.GroupBy (i => ((IRecordSourceProvider)DataContext.RecordSources).GetSource (i.RecordType));

            foreach (var group in groupedParents)
            {
                var primaryKeys = group.SelectToArray (i => i.PrimaryKey).AsReadOnlyArray ();

                // Only the affected parents are recounted, not whole tables.
                UpdateChildCounts (txn, group.Key, primaryKeys, status.CancellationToken);
            }

            return true;
        }

        /// <summary>
        /// Each query left-joins a child table to its parent table and keeps rows whose parent key
        /// matches no row.
        /// </summary>
        private void PurgeOrphanedRecords (
            ITransaction txn,
            bool silent,
            IExecutionStatus status)
        {
            // The command is created on the transaction's connection and then explicitly enlisted
            // in the transaction.
            GetDb (txn, out IDbConnection cn, out IDbTransaction dbTransaction);

            using (var cmd = cn.CreateCommand ())
            {
                cmd.Transaction = dbTransaction;

                //--------------------------------------
                // Find orphaned L2Media records

                var l2Deletions = SelectPrimaryKeys (@"select l2.AutoId from l2media l2 left outer join L1Media l1 on l1.AutoId = l2.L1Id where l1.AutoId is null", cmd);

                if (!silent) status.Message = $"Found {l2Deletions.Count} purgeable L2Media records.";

                // The order L2, L3, L4 matters. Deleting an orphaned L2 record leaves its L3
                // children without a parent, and the next query finds them in the same pass.
                DeleteByPrimaryKey (l2Deletions, RecordSourceLocation.L2Media, cmd);

                //--------------------------------------
                // Find orphaned L3Media records

                var l3Deletions = SelectPrimaryKeys (@"select l3.AutoId from l3media l3 left outer join L2Media l2 on l2.AutoId = l3.L2Id where l2.AutoId is null", cmd);

                if (!silent) status.Message = $"Found {l3Deletions.Count} purgeable L3Media records.";

                DeleteByPrimaryKey (l3Deletions, RecordSourceLocation.L3Media, cmd);

                //--------------------------------------
                // Find orphaned L4Media records

                var l4Deletions = SelectPrimaryKeys (@"select l4.AutoId from l4media l4 left outer join L3Media l3 on l3.AutoId = l4.L3Id where l3.AutoId is null", cmd);

                if (!silent) status.Message = $"Found {l4Deletions.Count} purgeable L4Media records.";

                DeleteByPrimaryKey (l4Deletions, RecordSourceLocation.L4Media, cmd);

                //--------------------------------------
                // Find orphaned Notebook records

                var notebookDeletions = default (IReadOnlyArray<int>);

                // Notebooks nest inside notebooks, so each pass can orphan another level. For a
                // chain A → B → C where A's parent is missing, the passes delete A, then B, then
                // C, and a fourth pass finds nothing and ends the loop.
                do
                {
                    // ParentId 0 marks a top-level notebook, so those rows are never treated as
                    // orphans.
                    notebookDeletions = SelectPrimaryKeys (@"select n2.AutoId from Notebooks n2 left outer join Notebooks n1 on n1.AutoId = n2.ParentId where n2.ParentId <> 0 AND n1.AutoId is null", cmd);

                    if (!silent) status.Message = $"Found {notebookDeletions.Count} purgeable Notebook records.";

                    DeleteByPrimaryKey (notebookDeletions, RecordSourceLocation.Notebooks, cmd);

                } while (notebookDeletions.Count > 0);

                //--------------------------------------
                // Find orphaned Limit records

                var limitLevelMismatchDeletions = SelectPrimaryKeys (
                    @"select l.AutoId from limits l left outer join L3Media l3 on l3.AutoId = l.L3Id AND l3.L2Id = l.L2Id where l.L3Id <> 0 AND l3.AutoId is null",
                    cmd);

                // A limit with L3Id 0 belongs directly to an L2 record and is orphaned if that
                // record is gone.
                var limitLevelOrphanDeletions = SelectPrimaryKeys (
                    @"select l.AutoId from limits l left outer join L2Media l2 on l2.AutoId = l.L2Id where l.L3Id = 0 AND l2.AutoId is null",
                    cmd);

                // Both sets of limit keys are deleted together in one call.
                var limitDeletions = limitLevelMismatchDeletions.Concat (new[] { limitLevelOrphanDeletions });

                if (!silent) status.Message = $"Found {limitDeletions.Count} purgeable Limit records.";

                DeleteByPrimaryKey (limitDeletions, RecordSourceLocation.Limits, cmd);
            }
        }

        /// <summary>
        /// For each source, drops its known indices and creates its current set. A source with no
        /// case here does nothing.
        /// </summary>
        private static void RecreateIndices (RecordSourceLocation source, IDbCommand cmd)
        {
            switch (source)
            {
            //------------------------------
            // L1 media

            case RecordSourceLocation.L1Media:

                // Some dropped names, such as idx_L1Media, idx_L1Media_Name and idx_L1Media_ID,
                // are not recreated. They are removed for good.
                cmd.CommandText = "DROP INDEX IF EXISTS idx_L1Media";
                cmd.ExecuteNonQuery ();

                cmd.CommandText = "DROP INDEX IF EXISTS idx_L1Media_Name";
                cmd.ExecuteNonQuery ();

                cmd.CommandText = "DROP INDEX IF EXISTS idx_L1Media_ID";
                cmd.ExecuteNonQuery ();

                cmd.CommandText = "DROP INDEX IF EXISTS idx_L1Media_AdmittedOn";
                cmd.ExecuteNonQuery ();

                cmd.CommandText = "DROP INDEX IF EXISTS idx_L1Media_MediaType_Name";
                cmd.ExecuteNonQuery ();

                cmd.CommandText = "DROP INDEX IF EXISTS idx_L1Media_MediaType_ID";
                cmd.ExecuteNonQuery ();

                // The CREATE statements have no IF NOT EXISTS, so they depend on the drops above
                // having cleared any existing index of the same name.
                cmd.CommandText = "CREATE INDEX idx_L1Media_AdmittedOn ON L1Media(AdmittedOn COLLATE BINARY ASC)";
                cmd.ExecuteNonQuery ();

                // Names use NOCASE collation so that sorting and matching on them ignores case.
                cmd.CommandText = "CREATE INDEX idx_L1Media_MediaType_Name ON L1Media(MediaType COLLATE BINARY ASC, Name COLLATE NOCASE ASC)";
                cmd.ExecuteNonQuery ();

                cmd.CommandText = "CREATE INDEX idx_L1Media_MediaType_ID ON L1Media(MediaType COLLATE BINARY ASC, ID COLLATE NOCASE ASC)";
                cmd.ExecuteNonQuery ();

                break;

            //------------------------------
            // L2 media

            case RecordSourceLocation.L2Media:

                cmd.CommandText = "DROP INDEX IF EXISTS idx_L2Media_L1Id";
                cmd.ExecuteNonQuery ();

                cmd.CommandText = "DROP INDEX IF EXISTS idx_L2Media_MediaType_Name";
                cmd.ExecuteNonQuery ();

                cmd.CommandText = "DROP INDEX IF EXISTS idx_L2Media_MediaType_BatesNumber";
                cmd.ExecuteNonQuery ();

                cmd.CommandText = "DROP INDEX IF EXISTS idx_L2Media_AdmittedOn";
                cmd.ExecuteNonQuery ();

                cmd.CommandText = "DROP INDEX IF EXISTS idx_L2Media_SourceId";
                cmd.ExecuteNonQuery ();

                cmd.CommandText = "DROP INDEX IF EXISTS idx_L2Media_MediaType_L1Id";
                cmd.ExecuteNonQuery ();

                cmd.CommandText = "CREATE INDEX idx_L2Media_L1Id ON L2Media(L1Id COLLATE BINARY ASC)";
                cmd.ExecuteNonQuery ();

                cmd.CommandText = "CREATE INDEX idx_L2Media_AdmittedOn ON L2Media(AdmittedOn COLLATE BINARY ASC)";
                cmd.ExecuteNonQuery ();

                cmd.CommandText = "CREATE INDEX idx_L2Media_MediaType_Name ON L2Media(MediaType COLLATE BINARY ASC, Name COLLATE NOCASE ASC)";
                cmd.ExecuteNonQuery ();

                cmd.CommandText = "CREATE INDEX idx_L2Media_MediaType_BatesNumber ON L2Media(MediaType COLLATE BINARY ASC, BatesNumber COLLATE NOCASE ASC)";
                cmd.ExecuteNonQuery ();

                // SourceId is indexed with NOCASE, unlike the BINARY numeric key columns.
                cmd.CommandText = "CREATE INDEX idx_L2Media_SourceId ON L2Media(SourceId COLLATE NOCASE ASC)";
                cmd.ExecuteNonQuery ();

                cmd.CommandText = "CREATE INDEX idx_L2Media_MediaType_L1Id ON L2Media(MediaType COLLATE BINARY ASC, L1Id COLLATE BINARY ASC);";
                cmd.ExecuteNonQuery ();

                break;

            //------------------------------
            // L3 media

            case RecordSourceLocation.L3Media:

                cmd.CommandText = "DROP INDEX IF EXISTS idx_L3Media_L2Id";
                cmd.ExecuteNonQuery ();

                cmd.CommandText = "DROP INDEX IF EXISTS idx_L3Media_MediaType_Name";
                cmd.ExecuteNonQuery ();

                cmd.CommandText = "CREATE INDEX idx_L3Media_L2Id ON L3Media(L2Id COLLATE BINARY ASC)";
                cmd.ExecuteNonQuery ();

                cmd.CommandText = "CREATE INDEX idx_L3Media_MediaType_Name ON L3Media(MediaType COLLATE BINARY ASC, Name COLLATE NOCASE ASC)";
                cmd.ExecuteNonQuery ();

                break;

            //------------------------------
            // L4 media

            case RecordSourceLocation.L4Media:

                cmd.CommandText = "DROP INDEX IF EXISTS idx_L4Media_L3Id";
                cmd.ExecuteNonQuery ();

                cmd.CommandText = "DROP INDEX IF EXISTS idx_L4Media_SourceId";
                cmd.ExecuteNonQuery ();

                cmd.CommandText = "CREATE INDEX idx_L4Media_L3Id ON L4Media(L3Id COLLATE BINARY ASC)";
                cmd.ExecuteNonQuery ();

                cmd.CommandText = "CREATE INDEX idx_L4Media_SourceId ON L4Media(SourceId COLLATE NOCASE ASC)";
                cmd.ExecuteNonQuery ();

                break;

            //------------------------------
            // Limits

            case RecordSourceLocation.Limits:

                // Of the three Limits indices dropped, only the combined L2Id/L3Id index is
                // recreated.
                cmd.CommandText = "DROP INDEX IF EXISTS idx_Limits_L2Id_L3Id";
                cmd.ExecuteNonQuery ();

                cmd.CommandText = "DROP INDEX IF EXISTS idx_Limits_L2Id";
                cmd.ExecuteNonQuery ();

                cmd.CommandText = "DROP INDEX IF EXISTS idx_Limits_L3Id";
                cmd.ExecuteNonQuery ();
                
                cmd.CommandText = "CREATE INDEX idx_Limits_L2Id_L3Id ON Limits(L2Id COLLATE BINARY ASC, L3Id COLLATE BINARY ASC)";
                cmd.ExecuteNonQuery ();

                break;

            //------------------------------
            // Notebooks

            case RecordSourceLocation.Notebooks:

                cmd.CommandText = "DROP INDEX IF EXISTS idx_Notebooks_Name";
                cmd.ExecuteNonQuery ();

                cmd.CommandText = "DROP INDEX IF EXISTS idx_Notebooks_ParentId";
                cmd.ExecuteNonQuery ();

                cmd.CommandText = "CREATE INDEX idx_Notebooks_Name ON Notebooks(Name COLLATE NOCASE ASC, Flags COLLATE BINARY ASC)";
                cmd.ExecuteNonQuery ();

                cmd.CommandText = "CREATE INDEX idx_Notebooks_ParentId ON Notebooks(ParentId COLLATE BINARY ASC)";
                cmd.ExecuteNonQuery ();

                break;

            //------------------------------
            // Transcripts

            case RecordSourceLocation.Transcripts:

                cmd.CommandText = "DROP INDEX IF EXISTS idx_Transcripts";
                cmd.ExecuteNonQuery ();

                cmd.CommandText = "DROP INDEX IF EXISTS idx_Transcripts_L1Id";
                cmd.ExecuteNonQuery ();

                cmd.CommandText = "CREATE INDEX idx_Transcripts_L1Id ON Transcripts(L1Id COLLATE BINARY ASC)";
                cmd.ExecuteNonQuery ();

                break;

            //------------------------------
            // Changes

            case RecordSourceLocation.Changes:

                cmd.CommandText = "DROP INDEX IF EXISTS idx_Changes_ChangedOn";
                cmd.ExecuteNonQuery ();

                // The Changes index is ordered by ChangedOn descending.
                cmd.CommandText = "CREATE INDEX idx_Changes_ChangedOn ON Changes(ChangedOn DESC)";
                cmd.ExecuteNonQuery ();

                break;
            }
        }

        /// <summary>
        /// Drops both ActivityLog and Activity, then creates an empty Activity table. Existing
        /// activity rows are lost, and the steps run outside any transaction.
        /// </summary>
        private void AddActivityTable ()
        {
            using (var cn = Connect (DatabaseAccess.Unspecified))
            using (var cmd = cn.CreateCommand ())
            {
                cmd.CommandText = "DROP TABLE IF EXISTS ActivityLog";
                cmd.ExecuteNonQuery ();

                cmd.CommandText = "DROP TABLE IF EXISTS Activity";
                cmd.ExecuteNonQuery ();

                // AutoId is an autoincrementing primary key, and ActivityBy defaults to 0.
                cmd.CommandText =
@"CREATE TABLE Activity (
    AutoId    INTEGER  NOT NULL
                       PRIMARY KEY ASC AUTOINCREMENT,
    ActivityBy INTEGER  DEFAULT (0),
    ActivityOn DATETIME,
    ActivityCode INTEGER,
    Details TEXT,
    UNIQUE (
        AutoId ASC
    )
)";
                cmd.ExecuteNonQuery ();
            }
        }

        /// <summary>
        /// Rebuilds Changes from scratch: the table and its ChangedOn index are dropped, then
        /// recreated empty.
        /// </summary>
        private void AddChangesTable ()
        {
            using (var cn = Connect (DatabaseAccess.Unspecified))
            using (var cmd = cn.CreateCommand ())
            {
                cmd.CommandText = "DROP TABLE IF EXISTS Changes";
                cmd.ExecuteNonQuery ();

                cmd.CommandText =
@"DROP INDEX IF EXISTS idx_Changes_ChangedOn";
                cmd.ExecuteNonQuery ();

                // Every column except ParentId is NOT NULL; ParentId defaults to 0.
                cmd.CommandText =
@"CREATE TABLE Changes(
    AutoId    INTEGER  PRIMARY KEY AUTOINCREMENT UNIQUE NOT NULL,
    Source    INTEGER  NOT NULL,
    Operation INTEGER  NOT NULL,
    BeginId   INTEGER  NOT NULL,
    EndId     INTEGER  NOT NULL,
    ParentId  INTEGER  NOT NULL DEFAULT(0),
    ChangedBy INTEGER  NOT NULL,
    ChangedOn DATETIME NOT NULL
)";
                cmd.ExecuteNonQuery ();

                cmd.CommandText =
@"CREATE INDEX idx_Changes_ChangedOn ON Changes(ChangedOn DESC)";
                cmd.ExecuteNonQuery ();
            }
        }

        //=============================================================================
        // SelectValue
        //=============================================================================

        // This is our base Reader with hook to handle the TryGetValue derived classes
        // This is the only way I found in and "obvious" (albeit tricky) way to create
        // generically functional SelectValue methods that are DRY

        protected List< T > SelectValue< T > (
            ITransaction transaction,
            string sql,
            TryGetValueDelegate< T > del, bool sortResults = false, CancellationToken token = default)
        {
            // Wraps the list-filling overload in a new list. When sortResults is set, the list is
            // sorted with T's default comparer.
            var results = new List< T > ();

            SelectValue (transaction, sql, del, results, token);

            if (sortResults) results.Sort();

            return results;
        }

        /// <summary>
        /// Appends to the caller's list, so several queries can collect into the same list.
        /// </summary>
        protected void SelectValue< T > (
            ITransaction transaction,
            string sql,
            TryGetValueDelegate< T > del,
            List< T > results,
            CancellationToken token = default
        )
        {
            var performanceTimer = PerformanceTimer.StartNew ();

            try
            {
                // The command is created from the database transaction resolved from the given
                // transaction.
                GetDb (transaction, out IDbConnection cn, out IDbTransaction dbTransaction);

                using (var cmd = dbTransaction.CreateCommand ())
                {
                    var startedOn = DateTime.Now;
                    // success becomes 1 only after every row has been read. It is reported to
                    // LogPerformance as a 0-or-1 fraction.
                    var success = 0;

                    cmd.CommandText = sql;

                    try
                    {
                        token.ThrowIfCancellationRequested ();

                        using (WatchForCancellation (cmd, token))
                        {
                            using (var reader = cmd.ExecuteReader ())
                            {
                                performanceTimer.Mark ("Connected to database");

                                while (reader.Read ())
                                {
                                    // Cancellation is checked before each row as well as before
                                    // the query starts.
                                    token.ThrowIfCancellationRequested();

                                    // Rows the delegate rejects are skipped, so the list can end
                                    // up shorter than the number of rows read.
                                    if (del (reader, out T result))
                                        results.Add(result);
                                }

                                success = 1;
                            }
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // do nothing
                    }
                    catch (Exception)
                    {
                        // Any other failure logs the SQL text and is then rethrown.
                        Log.DebugOut ("SQL: " + sql, null);

                        throw;
                    }
                    finally
                    {
                        // Performance is logged whether the read succeeds, is cancelled or fails.
                        LogPerformance (cmd, startedOn, new FractionI (success, 1));
                    }
                }
            }
            finally
            {
                performanceTimer.Stop ();
            }
        }

        /// <summary>
        /// Matches the shape of TryGetValueDelegate&lt;string&gt; and reads column 0. A NULL cell
        /// returns false, so SelectValue leaves that row out.
        /// </summary>
        private static bool TryGetString (IDataRecord record, out string value)
        {
            if (record.IsDBNull ( 0 ))
            {
                value = null;

                return false;
            }

            value = record.GetString(0);

            return true;
        }
    }
}
