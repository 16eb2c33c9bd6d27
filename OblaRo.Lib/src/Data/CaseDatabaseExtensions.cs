using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using OblaRo.Collections;
using OblaRo.Models;
using OblaRo.Properties;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Threading;

namespace OblaRo.Data
{
    /// <summary>
    /// Creation, schema upgrade, user tracking and change purging for a case database; each
    /// operation opens and commits its own transactions.
    /// </summary>
    public static class CaseDatabaseExtensions
    {
        /// <summary>
        /// Upgrades the specified database to the current version.
        /// </summary>
        /// <param name="db"></param>
        /// <returns>true if the database was already installed or upgraded to the current version; false otherwise.</returns>
        public static bool Upgrade(this ICaseDatabase db, IDataContext dataContext, IExecutionStatus status)
        {
            // Upgrade steps run in order from the stored version: each step tests the minor number
            // and stores its new version as soon as it completes, so an interrupted upgrade
            // resumes at the next unfinished step. Once an index rebuild is queued, versions are
            // stored only after the rebuild.
            var sources = dataContext.RecordSources;
            CaseVersion version;
            using (var t = db.BeginTransaction(DatabaseAccess.ReadOnly))
            {
                // A valid case holds exactly one version record; none or several means the case
                // properties are unusable.
                var versions = db.Select(t, dataContext.RecordSources.CaseVersion, RecordRange.First, status).ToReadOnly<CaseVersion>();
                if (versions.Count != 1) throw new CaseDatabaseException(Resources.Case_OpenCase_ErrorCasePropertiesNotValid);

                version = versions[0];
                Guard.IsNotNull(version, nameof(version));
            }

            var current = new Version(version.Version);
            var desired = new Version(Constants.CaseDatabaseSchemaVersion);
            // Equal or newer schemas are left untouched and count as success.
            if (current >= desired) return true;

            var rebuildIndices = new List<RecordSourceLocation>();
            // Schemas older than 1.2 cannot be upgraded and are rejected before any change is
            // made.
            if (current.Major == 1 && current.Minor < 2)
            {
                throw new CaseDatabaseVersionIncompatibleException();
            }
            // The 1.17 steps read the version written by the earlier steps through the shared
            // version record, so this order must be kept.
            Upgrade_1_2_To_1_17(version, db, rebuildIndices, dataContext, status);
            current = Upgrade_1_17_To_Current(version, db, rebuildIndices, dataContext, status);

            /**
            * NOTE: Make upgrades to support schema changes here.  The shouldn't change data (do that
            * in DataLoader.Upgrade), only database schema.
            * 
            * Be sure to update the CaseDatabaseSchemaVersion number in Constants.cs
            */


            /* After all upgrades are completed, rebuild affected tables */
            if (rebuildIndices.Count > 0)
                db.RecreateIndices(rebuildIndices.AsReadOnlyArray(), status);

            // Writes the final version again; UpdateCaseVersion skips the write when the stored
            // text already matches.
            UpdateCaseVersion(current.ToString(), version, db, sources, status);

            // False when the chain stops below the desired version, for instance when no step yet
            // reaches a newly raised schema number.
            return current == desired;
        }

        /// <summary>
        /// Initialize a NEW database.
        /// </summary>
        /// <param name="caseDatabase"></param>
        public static void Initialize(this ICaseDatabase caseDatabase, IDataContext dataContext)
        {
            // User, properties and highlighters are inserted in one transaction, so a new case
            // gets all of them or none.
            using (var t = caseDatabase.BeginTransaction())
            {
                // The case is named after the folder that holds its database file.
                var dir = Path.GetFileName(Path.GetDirectoryName(caseDatabase.Path));
                var user = new User(dataContext) { Name = Environment.UserName, Machine = Environment.MachineName, LastTime = DateTime.UtcNow };
                // The properties point at the creating user through its AutoId, so the user record
                // is built first.
                var caseProps = new CaseProperties(dataContext) { Name = dir, CreatedBy = user.AutoId, Version = Constants.CaseDatabaseSchemaVersion };

                var defaultAspects = dataContext.AppSettings.General.DefaultCaseActivityLogAspects;
                // An empty default list leaves whatever aspects the new properties already carry.
                if (defaultAspects.Count > 0)
                {
                    caseProps.Settings.ActivityLogAspects.Clear();
                    caseProps.Settings.ActivityLogAspects.AddRange(defaultAspects);
                }

                // Each default highlighter is copied into a new record rather than inserted
                // directly.
                var highlighters = dataContext.AppSettings.Designations.DefaultHighlighters.SelectToReadOnly(s =>
                {
                    var h = new Highlighter(dataContext);
                    s.CopyTo(h, true);
                    return h;
                });

                caseDatabase.Insert(t, dataContext.RecordSources.Users, user.AsReadOnlyArrayOf());
                caseDatabase.Insert(t, dataContext.RecordSources.CaseProperties, caseProps.AsReadOnlyArrayOf());
                caseDatabase.Insert(t, dataContext.RecordSources.Highlighters, highlighters);
                caseDatabase.CommitTransaction(t);
            }
        }

        /// <summary>
        /// Deletes change records older than twelve hours; nothing is committed when none qualify.
        /// </summary>
        public static void PurgeChanges(this ICaseDatabase db, IDataContext dataContext, CancellationToken t = default)
        {
            using (var trans = db.BeginTransaction())
            {
                // The cutoff is measured in UTC, for example 22:00 UTC now removes changes made
                // before 10:00 UTC.
                var range = new RecordRange(new ChangedBeforeFilter(DateTime.UtcNow - TimeSpan.FromHours(12)));
                var source = dataContext.RecordSources.Changes;
                var records = db.Select(trans, source, range, t);
                if (records.Count > 0)
                {
                    var keys = records.SelectToReadOnly(p => p.PrimaryKey);
                    db.Delete(trans, source, keys, t);
                    db.CommitTransaction(trans);
                }
            }
        }

        public static CaseProperties SelectCaseProperties(this ICaseDatabase db, IRecordSources sources)
        {
            using (var t = db.BeginTransaction(DatabaseAccess.ReadOnly))
            {
                var propsA = db.Select(t, sources.CaseProperties, RecordRange.First);
                // Zero or several property records both count as a corrupt case.
                if (propsA.Count != 1) throw new CaseDatabaseException(Resources.Case_OpenCase_ErrorCasePropertiesNotValid);
                return (CaseProperties)propsA[0];
            }
        }

        /// <summary>
        /// Finds or creates the record for the current Windows user on this machine and stamps its
        /// last access time.
        /// </summary>
        public static User SelectCurrentUser(this ICaseDatabase db, IDataContext dataContext)
        {
            using (var t = db.BeginTransaction())
            {
                var range = new RecordRange(new UserNameFilter(Environment.UserName));
                var usersA = db.Select(t, dataContext.RecordSources.Users, range).ToReadOnlyWhereOfType<User>();
                var machine = Environment.MachineName;

                // A record with no machine belongs to any machine and is claimed by the first
                // machine that opens the case.
                var user = usersA.Where(u => string.Equals(machine, u.Machine, StringComparison.OrdinalIgnoreCase) || string.IsNullOrEmpty(u.Machine)).FirstOrDefault();
                if (user == null) user = new User(dataContext) { Name = Environment.UserName, Machine = machine };
                else if (string.IsNullOrEmpty(user.Machine)) user.Machine = machine;

                user.LastTime = DateTime.UtcNow;
                // A record not yet stored is inserted; an existing one is updated.
                if (user.IsPhantom)
                {
                    db.Insert(t, dataContext.RecordSources.Users, user.AsReadOnlyArrayOf());
                }
                else db.Update(t, dataContext.RecordSources.Users, user.AsReadOnlyArrayOf());
                db.CommitTransaction(t);
                return user;
            }
        }

        #region private

        /// <summary>
        /// Steps from 1.17 up to 1.18; the version is advanced even when no default aspects are
        /// configured.
        /// </summary>
        private static Version Upgrade_1_17_To_Current(CaseVersion caseVersion, ICaseDatabase db, List<RecordSourceLocation> rebuildIndices, IDataContext dataContext, IExecutionStatus status)
        {
            var current = new Version(caseVersion.Version);
            var sources = dataContext.RecordSources;
            if ((current.Major == 1) && (current.Minor < 18))
            {
                /* Set default Activity Log aspects */
                var defaultAspects = dataContext.AppSettings.General.DefaultCaseActivityLogAspects;
                if (defaultAspects.Count > 0)
                {
                    using (var t = db.BeginTransaction())
                    {
                        var propertySource = sources.GetSource<CaseProperties>();
                        // With no properties record, the aspects are left unset but the version
                        // still advances.
                        var details = db.Select(t, propertySource, null, status.CancellationToken).FirstOrDefault() as CaseProperties;
                        if (details != null)
                        {
                            details.Settings.ActivityLogAspects.Clear();
                            details.Settings.ActivityLogAspects.AddRange(defaultAspects);
                            db.Update(t, propertySource, details.AsReadOnlyArrayOf(), status.CancellationToken);
                            db.CommitTransaction(t);
                        }
                    }
                }

                current = UpdateCaseVersion("1.18", caseVersion, db, sources, status, rebuildIndices);
            }

            return current;
        }

        /// <summary>
        /// Each block runs only while the minor number is below its target, so a case at 1.9 starts
        /// at the 1.10 step.
        /// </summary>
        private static Version Upgrade_1_2_To_1_17(CaseVersion caseVersion, ICaseDatabase db, List<RecordSourceLocation> rebuildIndices, IDataContext dataContext, IExecutionStatus status)
        {
            var current = new Version(caseVersion.Version);
            var sources = dataContext.RecordSources;
            if ((current.Major == 1) && (current.Minor < 3))
            {
                var l1 = sources.GetSource<IL1Media>();
                // Columns are only added when missing, so a step that repeats after an
                // interruption does not fail.
                if (!db.HasColumn(l1, "Options", status.CancellationToken))
                    db.AddTextColumn(l1, "Options", token: status.CancellationToken);

                current = UpdateCaseVersion("1.3", caseVersion, db, sources, status, rebuildIndices);
            }

            if ((current.Major == 1) && (current.Minor < 5))
            {
                // Index rebuilds are only collected here and run once after every step has
                // finished.
                rebuildIndices.AddRange(new[]
                {
                    RecordSourceLocation.L1Media,
                    RecordSourceLocation.L2Media,
                    RecordSourceLocation.L3Media,
                    RecordSourceLocation.L4Media,
                    RecordSourceLocation.Limits,
                    RecordSourceLocation.Notebooks,
                    RecordSourceLocation.Transcripts
                });

                current = UpdateCaseVersion("1.5", caseVersion, db, sources, status, rebuildIndices);
            }

            if ((current.Major == 1) && (current.Minor < 6))
            {
                rebuildIndices.Add(RecordSourceLocation.L2Media);
                current = UpdateCaseVersion("1.6", caseVersion, db, sources, status, rebuildIndices);
            }

            if ((current.Major == 1) && (current.Minor < 7))
            {
                var propsSource = sources.GetSource<CaseProperties>();
                if (!db.HasColumn(propsSource, nameof(CaseProperties.Settings), status.CancellationToken))
                    db.AddTextColumn(propsSource, nameof(CaseProperties.Settings), token: status.CancellationToken);

                current = UpdateCaseVersion("1.7", caseVersion, db, sources, status, rebuildIndices);
            }

            if ((current.Major == 1) && (current.Minor < 8))
            {
                var highlighters = sources.GetSource<Highlighter>();

                // Ensure column exists, because older upgrading cases may have DisplayOrder on Highlighter table, later versions shouldn't
                if (!db.HasColumn(highlighters, nameof(Highlighter.DisplayOrder), status.CancellationToken))
                    db.AddIntegerColumn(highlighters, nameof(Highlighter.DisplayOrder), true, 0, status.CancellationToken);

                using (var trans = db.BeginTransaction())
                {
                    // The highlighter with Id 9 is looked up to decide whether the overlap
                    // highlighter is already present.
                    var exists = db.SelectRecords(trans, highlighters, RecordRange.Default, ExecutionStatus.None).Any(h => h.Id == 9);
                    if (!exists)
                    {
                        var settings = DesignationSettings.DefaultOverlapHighlighter;
                        var highlighter = dataContext.CreateRecord<Highlighter>();
                        settings.CopyTo(highlighter, true);
                        db.Insert(trans, highlighters, highlighter.AsReadOnlyArrayOf());
                        db.CommitTransaction(trans);
                    }
                }

                current = UpdateCaseVersion("1.8", caseVersion, db, sources, status, rebuildIndices);
            }

            if ((current.Major == 1) && (current.Minor < 9))
            {
                var l4 = sources.GetSource<IL4Media>();
                if (!db.HasColumn(l4, "Filename", status.CancellationToken))
                    db.AddTextColumn(l4, "Filename", token: status.CancellationToken);

                if (!db.HasColumn(l4, nameof(IL4Media.Children), status.CancellationToken))
                    db.AddIntegerColumn(l4, nameof(IL4Media.Children), true, 0, status.CancellationToken);

                var users = sources.GetSource<User>();
                if (!db.HasColumn(users, nameof(User.Machine), status.CancellationToken))
                    db.AddTextColumn(users, nameof(User.Machine), token: status.CancellationToken);

                current = UpdateCaseVersion("1.9", caseVersion, db, sources, status, rebuildIndices);
            }

            if ((current.Major == 1) && (current.Minor < 10))
            {
                // The Changes table is created without checking whether it already exists.
                db.AddTable(RecordSourceLocation.Changes);
                current = UpdateCaseVersion("1.10", caseVersion, db, sources, status, rebuildIndices);
            }

            if ((current.Major == 1) && (current.Minor < 11))
            {
                rebuildIndices.Add(RecordSourceLocation.Changes);
                current = UpdateCaseVersion("1.11", caseVersion, db, sources, status, rebuildIndices);
            }

            if ((current.Major == 1) && (current.Minor < 12))
            {
                rebuildIndices.Add(RecordSourceLocation.Notebooks);
                current = UpdateCaseVersion("1.12", caseVersion, db, sources, status, rebuildIndices);
            }

            if ((current.Major == 1) && (current.Minor < 13))
            {
                var highlighters = sources.GetSource<Highlighter>();
                // The 1.8 step may already have added this column; the check keeps this step from
                // adding it twice.
                if (!db.HasColumn(highlighters, nameof(Highlighter.DisplayOrder), status.CancellationToken))
                    db.AddIntegerColumn(highlighters, nameof(Highlighter.DisplayOrder), true, 0, status.CancellationToken);

                current = UpdateCaseVersion("1.13", caseVersion, db, sources, status, rebuildIndices);
            }

            if ((current.Major == 1) && (current.Minor < 14))
            {
                var notebooks = sources.GetSource<Notebook>();
                if (!db.HasColumn(notebooks, "Options", status.CancellationToken))
                    db.AddTextColumn(notebooks, "Options", token: status.CancellationToken);

                current = UpdateCaseVersion("1.14", caseVersion, db, sources, status, rebuildIndices);
            }

            if ((current.Major == 1) && (current.Minor < 15))
            {
                // Both media levels get the admitted date column, and their indexes are rebuilt
                // afterwards.
                var mediaSources = new IRecordSource[] { sources.GetSource<IL1Media>(), sources.GetSource<IL2Media>() };
                foreach (var h in mediaSources)
                {
                    if (!db.HasColumn(h, nameof(IL2Media.AdmittedOn), status.CancellationToken))
                        db.AddDateTimeColumn(h, nameof(IL2Media.AdmittedOn), status.CancellationToken);
                }

                rebuildIndices.Add(RecordSourceLocation.L1Media);
                rebuildIndices.Add(RecordSourceLocation.L2Media);

                current = UpdateCaseVersion("1.15", caseVersion, db, sources, status, rebuildIndices);
            }

            // No step targets 1.16, so a case at 1.15 moves straight to 1.17.
            if ((current.Major == 1) && (current.Minor < 17))
            {
                db.AddTable(RecordSourceLocation.Activity);
                current = UpdateCaseVersion("1.17", caseVersion, db, sources, status, rebuildIndices);
            }

            return current;
        }

        /// <summary>
        /// Changes the shared version record in place so later steps see the new value, and returns
        /// it parsed.
        /// </summary>
        private static Version UpdateCaseVersion(string newVersion, CaseVersion version, ICaseDatabase database, IRecordSources sources, IExecutionStatus status, List<RecordSourceLocation>? pendingRebuilds = null)
        {
            // Skips the database write when the version text is already the target.
            if (version.Version == newVersion) return new Version(version.Version);
            // While index rebuilds are queued, the stored version stays as it is and the final
            // write follows the rebuild, so an interrupted upgrade runs them again.
            if (pendingRebuilds?.Count > 0) return new Version(newVersion);

            version.Version = newVersion;
            using (var t = database.BeginTransaction())
            {
                var caseVersionSource = sources.GetSource<CaseVersion>();
                database.Update(t, caseVersionSource, version.AsReadOnlyArrayOf(), status.CancellationToken);
                database.CommitTransaction(t);
                return new Version(version.Version);
            }
        }

        #endregion
    }

    /// <summary>
    /// Thrown for schemas too old to upgrade.
    /// </summary>
    public class CaseDatabaseVersionIncompatibleException : CaseDatabaseException
    {
        public CaseDatabaseVersionIncompatibleException()
            : this("This case database is not compatible with this version of the application.")
        {
        }

        public CaseDatabaseVersionIncompatibleException(string message)
            : base(message)
        {
        }
    }
}
