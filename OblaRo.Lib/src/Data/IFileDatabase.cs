using System.Data;
using OblaRo.IO;
using OblaRo.Settings;
using OblaRo.Threading;

namespace OblaRo.Data;

/// <summary>
/// A database kept in one file.
/// </summary>
public interface IFileDatabase : IDatabase, IFile
{
    /// <summary>
    /// Gets the provider of the database's expression syntax.
    /// </summary>
    IDataExpressionProvider Expr { get; }

    bool IsReadOnly { get; }

    DatabaseJournalMode GetJournalMode();

    DatabaseJournalMode GetJournalMode(IDbConnection conn);

    void SetJournalMode(IDbConnection conn, DatabaseJournalMode mode);

    /// <summary>
    /// Checks for and corrects problems with the database file.
    /// </summary>
    void Optimize(DatabaseOptimizationOptions options, IExecutionStatus status);

    /// <summary>
    /// Repairs the database file after a failure.
    /// </summary>
    void Recover(IExecutionStatus status);
}
