namespace OblaRo.Data;

/// <summary>
/// Controls the level of database analysis, if any, that OblaRo performs upon opening the database.</para>
///
/// <para>
/// Does not control analysis that may occur if the database file is damaged. That analysis is controlled by the
/// appropriate preference setting.</para>
///
/// <para>
/// This setting does control analysis made at the beginning of validation and repair operations.</para>
/// </summary>

public enum DatabaseAnalysisLimit
{
    /// <summary>
    /// Uses the default value for the database type (e.g. Balanced for CaseDatabase, Full for PrefsDatabase).</para>
    /// </summary>

    Default = 0,

    /// <summary>
    /// Performs a complete analysis of the database. Will list all information about tables and their relationships.</para>
    ///
    /// <para>
    /// This analysis can significantly delay database open times for files that are large or otherwise complex.</para>
    /// </summary>

    Full = 1,

    /// <summary>
    /// Performs a basic analysis of the database. Will perform checks that are of low latency or are more useful.</para>
    /// </summary>

    Balanced = 2,

    /// <summary>
    /// Performs the minimum amount of analysis before opening the database. This is considered a quick open.</para>
    /// </summary>

    Quick = 3,

    /// <summary>
    /// Performs no database analysis at all.</para>
    ///
    /// <para>
    /// You should avoid employing this option while working with probable damaged databases.</para>
    /// </summary>

    None = 4,
}
