namespace OblaRo.Data
{
    /// <summary>
    /// Signals a case database file that cannot be read as a valid case.
    /// </summary>
    public class CaseDatabaseCorruptException : DatabaseCorruptException
    {
        public CaseDatabaseCorruptException()
        { }
    }
}
