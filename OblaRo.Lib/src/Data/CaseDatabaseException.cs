using System.Data.Common;

namespace OblaRo.Data
{
    /// <summary>
    /// Base for case-specific database errors, including invalid case properties and incompatible
    /// versions.
    /// </summary>
    public class CaseDatabaseException : DbException
    {
        public CaseDatabaseException(string message)
            : base(message)
        { }
    }
}
