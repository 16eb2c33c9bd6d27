/*
 * Upgrades a case database step by step, from its stored version toward
 * Constants.CaseDatabaseSchemaVersion. Each 1.x step runs only while the current minor number is
 * below that step's target. Step 1.3 adds a media Options column, 1.5 and 1.6 queue tables to
 * reindex, 1.7 adds a case-properties Settings column, and 1.8 ensures a default overlap
 * highlighter exists. While a reindex is pending, the stored version is not advanced until the
 * indices have been rebuilt. Versions 1.0 and 1.1 throw CaseDatabaseVersionIncompatibleException.
 */
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Models;
using OblaRo.Settings;
using OblaRo.Threading;
using System;
using System.Collections.Generic;
using System.Linq;

namespace OblaRo.Services
{
    public static class RepositoryUpgradeHelper
    {
        public static bool Upgrade(CaseVersion version, IDatabase db, IRepository repo, IExecutionStatus status)
        {
            var currVersion = new Version(version.Version);
            var desiredVersion = new Version(Constants.CaseDatabaseSchemaVersion);
            // Version compares parsed components, so an up-to-date database returns at once
            // without touching the database.
            if (currVersion == desiredVersion)
                return true;

            var tablesToReindex = new List<RecordSourceLocation>();
            if (currVersion.Major == 1 && currVersion.Minor < 2)
                throw new CaseDatabaseVersionIncompatibleException();

            if (currVersion.Major == 1 && currVersion.Minor < 3)
            {
                var mediaRecordSource = repo.L1Media;
                // The column check makes the step safe to repeat if it was interrupted before the
                // version was saved.
                if (!db.HasColumn(mediaRecordSource, "Options", status.CancellationToken))
                    db.AddTextColumn(mediaRecordSource, "Options", null, status.CancellationToken);
                // The 1.3 version is saved at once. currVersion is then re-read from the record,
                // which SetVersion has just set to "1.3".
                SetVersion("1.3", version, db, repo, status);
                currVersion = new Version(version.Version);
            }

            if (currVersion.Major == 1 && currVersion.Minor < 5)
            {
                // Need to re-create all the indices in this version.
                //  This version caused indices to be broken if linking/unlinking was used.
                tablesToReindex.AddRange(new[] {
                    RecordSourceLocation.L1Media,
                    RecordSourceLocation.L2Media,
                    RecordSourceLocation.L3Media,
                    RecordSourceLocation.L4Media,
                    RecordSourceLocation.Limits,
                    RecordSourceLocation.Notebooks,
                    RecordSourceLocation.Transcripts
                });
                // The version is not saved here. It is written only after the reindex at the end.
                currVersion = new Version("1.5");
            }

            if (currVersion.Major == 1 && currVersion.Minor < 6)
            {
                tablesToReindex.Add(RecordSourceLocation.L2Media);
                currVersion = new Version("1.6");
            }

            if (currVersion.Major == 1 && currVersion.Minor < 7)
            {
                var casePropertiesRecordSource = repo.CaseProperties;
                if (!db.HasColumn(casePropertiesRecordSource, nameof(CaseProperties.Settings), status.CancellationToken))
                    db.AddTextColumn(casePropertiesRecordSource, nameof(CaseProperties.Settings), null, status.CancellationToken);
                // The version is skipped while a reindex is queued, so the stored version cannot
                // pass the rebuild that has not yet run.
                if (tablesToReindex.Count == 0)
                    SetVersion("1.7", version, db, repo, status);
                currVersion = new Version("1.7");
            }

            if (currVersion.Major == 1 && currVersion.Minor < 8)
            {
                using (var transaction = db.BeginTransaction(DatabaseAccess.Unspecified))
                {
                    // Looks for the highlighter with Id 9, and inserts and commits the default
                    // only if it is absent. When the highlighter exists, the transaction is
                    // disposed without a commit.
                    var overlapHighlighter = db.SelectRecords(transaction, repo.Highlighters).FirstOrDefault(h => h.Id == 9);
                    if (overlapHighlighter == null)
                    {
                        overlapHighlighter = DesignationSettings.DefaultOverlapHighlighter;
                        db.Insert(transaction, repo.Highlighters, overlapHighlighter.AsReadOnlyArrayOf());
                        db.CommitTransaction(transaction);
                    }
                }
                if (tablesToReindex.Count == 0)
                    SetVersion("1.8", version, db, repo, status);
                currVersion = new Version("1.8");
            }

            // For example, starting at 1.4, the 1.5 and 1.6 steps queue tables, and 1.7 and 1.8
            // skip saving. RecreateIndices then runs, and 1.8 is written once below.
            if (tablesToReindex.Count > 0)
            {
                // We need to re-create the indices because of a bad migration in which indices
                //   were not re-created properly if linking/unlinking were used.
                db.RecreateIndices(tablesToReindex.AsReadOnlyArray(), status);
            }

            // SetVersion makes no database call when the record already holds this string, such as
            // after the 1.8 step saved it.
            SetVersion(currVersion.ToString(), version, db, repo, status);
            // Returns false when the steps here cannot reach the desired version, as with a stored
            // version of another major number.
            return currVersion == desiredVersion;
        }

        /// <summary>
        /// Returns false without a database call when the version string already matches. Otherwise
        /// it changes the in-memory record first, then saves it in its own committed transaction.
        /// </summary>
        private static bool SetVersion(string newVersion, CaseVersion version, IDatabase database, IRepository repo, IExecutionStatus status)
        {
            if (version.Version == newVersion)
                return false;

            version.Version = newVersion;

            using (var transaction = database.BeginTransaction(DatabaseAccess.Unspecified))
            {
                database.Update(transaction, repo.CaseVersion, version.AsReadOnlyArrayOf(), status.CancellationToken);
                database.CommitTransaction(transaction);
            }

            return true;
        }
    }
}
