#nullable enable

using OblaRo.Collections;

namespace OblaRo.Data
{
    /// <summary>
    /// Health report for a database at one check level, with optional details for each table.
    /// </summary>
    public class DatabaseHealthInfo
    {
        public DatabaseHealthInfo(DatabaseHealthCheckLevel level, bool isOk, bool isPending, string? error)
            : this(level, ReadOnlyArray<DatabaseTableHealthInfo>.Empty, isOk, isPending, error == null ? null : error.AsReadOnlyArrayOf())
        { }

        public DatabaseHealthInfo(DatabaseHealthCheckLevel level, bool isOk = true, bool isPending = false, IReadOnlyArray<string>? errors = null)
            : this(level, ReadOnlyArray<DatabaseTableHealthInfo>.Empty, isOk, isPending, errors)
        { }

        public DatabaseHealthInfo(DatabaseHealthCheckLevel level, IReadOnlyArray<DatabaseTableHealthInfo> tables, bool isOk = true, bool isPending = false, IReadOnlyArray<string>? errors = null)
        {
            Tables = tables;
            // A missing error list becomes an empty array, so Errors is never null.
            Errors = errors ?? ReadOnlyArray<string>.Empty;
            IsOk = isOk;
            IsPending = isPending;
            HealthCheckLevel = level;
        }

        /// <summary>
        /// At any level other than None, every main case table is listed as healthy; at None no
        /// tables are listed.
        /// </summary>
        public static DatabaseHealthInfo Ok(DatabaseHealthCheckLevel level)
        {
            if (level != DatabaseHealthCheckLevel.None)
            {
                return new DatabaseHealthInfo(
                    level,
                    new DatabaseTableHealthInfo[]
                    {
                        new DatabaseTableHealthInfo(RecordSourceLocation.L1Media),
                        new DatabaseTableHealthInfo(RecordSourceLocation.L2Media),
                        new DatabaseTableHealthInfo(RecordSourceLocation.L3Media),
                        new DatabaseTableHealthInfo(RecordSourceLocation.L4Media),
                        new DatabaseTableHealthInfo(RecordSourceLocation.CaseProperties),
                        new DatabaseTableHealthInfo(RecordSourceLocation.Highlighters),
                        new DatabaseTableHealthInfo(RecordSourceLocation.Limits),
                        new DatabaseTableHealthInfo(RecordSourceLocation.Notebooks),
                        new DatabaseTableHealthInfo(RecordSourceLocation.Transcripts),
                        new DatabaseTableHealthInfo(RecordSourceLocation.Users)
                    }.AsReadOnlyArray());
            }

            return new DatabaseHealthInfo(level);
        }

        /// <summary>
        /// Same table list as Ok, but marked not OK and pending because the check has not finished.
        /// </summary>
        public static DatabaseHealthInfo Pending(DatabaseHealthCheckLevel level)
        {
            if (level != DatabaseHealthCheckLevel.None)
            {
                return new DatabaseHealthInfo(
                    level,
                    new DatabaseTableHealthInfo[]
                    {
                        new DatabaseTableHealthInfo(RecordSourceLocation.L1Media),
                        new DatabaseTableHealthInfo(RecordSourceLocation.L2Media),
                        new DatabaseTableHealthInfo(RecordSourceLocation.L3Media),
                        new DatabaseTableHealthInfo(RecordSourceLocation.L4Media),
                        new DatabaseTableHealthInfo(RecordSourceLocation.CaseProperties),
                        new DatabaseTableHealthInfo(RecordSourceLocation.Highlighters),
                        new DatabaseTableHealthInfo(RecordSourceLocation.Limits),
                        new DatabaseTableHealthInfo(RecordSourceLocation.Notebooks),
                        new DatabaseTableHealthInfo(RecordSourceLocation.Transcripts),
                        new DatabaseTableHealthInfo(RecordSourceLocation.Users)
                    }.AsReadOnlyArray(),
                    false,
                    true);
            }

            return new DatabaseHealthInfo(level, false, true);
        }

        public IReadOnlyArray<string> Errors { get; }

        public IReadOnlyArray<DatabaseTableHealthInfo> Tables { get; }

        public DatabaseHealthCheckLevel HealthCheckLevel { get; }

        public bool IsOk { get; }

        public bool IsPending { get; }
    }

    /// <summary>
    /// Health of one table; a null record count means it was not counted.
    /// </summary>
    public readonly struct DatabaseTableHealthInfo
    {
        public DatabaseTableHealthInfo(RecordSourceLocation source, bool isOk = true, int? recordCount = null, IReadOnlyArray<string>? errors = null)
        {
            Source = source;
            IsOk = isOk;
            RecordCount = recordCount;
            Errors = errors ?? ReadOnlyArray<string>.Empty;
        }

        public RecordSourceLocation Source { get; }

        public int? RecordCount { get; }

        public bool IsOk { get; }

        public IReadOnlyArray<string> Errors { get; }
    }
}
