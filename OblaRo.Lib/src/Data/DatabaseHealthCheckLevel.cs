namespace OblaRo.Data;

/// <summary>
/// Determines the analysis made when conducting a check of database health.</para>
/// </summary>

public enum DatabaseHealthCheckLevel
{
    /// <summary>
    /// No check is made.</para>
    /// </summary>
    None = -1,
    /// <summary>
    /// Default, QuickCheck = 0 and RecordCounts, Full = 3 share values. Switching on them or
    /// calling ToString cannot tell the aliases apart.
    /// </summary>
    Default = 0,

    /// <summary>
    /// Performs a quick scan of root pages to ensure they are not corrupted.</para>
    /// </summary>

    QuickCheck = 0,

    /// <summary>
    /// Performs a complete check of root pages and all data pages to ensure they are not corrupted.</para>
    /// </summary>

    IntegrityCheck = 1,

    /// <summary>
    /// Performs a complete check of root pages and all data pages to ensure all tables are not corrupted.</para>
    /// </summary>

    IntegrityCheckTables = 2,

    /// <summary>
    /// Performs a complete check and gets the record counts count on all tables.</para>
    /// </summary>

    RecordCounts = 3,

    /// <summary>
    /// Performs a complete check, gets database size stats, and record counts on all tables.</para>
    /// </summary>

    Full = 3
}
