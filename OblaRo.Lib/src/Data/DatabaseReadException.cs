using System.Data.Common;
using OblaRo.IO;

namespace OblaRo.Data
{
    /// <summary>
    /// Wraps a failed read caused by disk or network trouble; it can be retried unless doNotRetry
    /// is set.
    /// </summary>
    public class DatabaseReadException : DatabaseException
    {
        public DatabaseReadException(DbException innerException, bool doNotRetry = false)
            : this(null, innerException, doNotRetry)
        { }

        /// <summary>
        /// A null message falls back to the default text.
        /// </summary>
        public DatabaseReadException(string message, DbException innerException, bool doNotRetry = false)
            : base(message ?? GetDefaultMessage(), !(doNotRetry), innerException)
        { }

        public static string GetDefaultMessage()
        {
            return "Unable to read from the database due to a disk or network issue.";
        }
    }
}
