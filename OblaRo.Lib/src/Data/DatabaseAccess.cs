namespace OblaRo.Data;

/// <summary>
/// Determines the database access permissions.</para>
/// </summary>

public enum DatabaseAccess
{
    /// <summary>
    /// Indicates that the database will use whatever access permissions are granted for the database file on disk.</para>
    ///
    /// <para>
    /// For example, if the database is installed with read and write permissions available to the current user, then
    /// the database will have read and write permissions. If the database file does not exist, it will be created.</para>
    ///
    /// <para>
    /// If the same database name already has an open database connection that was opened with the <see
    /// cref="ReadOnly"/> permission, then the database will have the <see cref="DatabaseAccess.ReadOnly"/> permission
    /// regardless whether it is actually read-only on the file system.</para>
    ///
    /// <para>
    /// Statements will fail if they cause a write operation to occur and the file system is not writable.</para>
    /// </summary>

    Unspecified = ReadWrite,

    /// <summary>
    /// Instructs the database to open in read-write mode.</para>
    /// </summary>

    ReadWrite = 0,

    /// <summary>
    /// Instructs the database to open in read-only mode. Statements including INSERT, DELETE, or UPDATE will all fail.</para>
    /// </summary>

    ReadOnly = 1,
}
