using System.Data.Common;

namespace OblaRo.Data
{
    /// <summary>
    /// Thrown when another process holds the database; it can be retried unless doNotRetry is set.
    /// </summary>
    public class DatabaseBusyException : DatabaseException
    {
        /// <summary>
        /// An error code of 0 means no underlying code is known.
        /// </summary>
        public DatabaseBusyException(bool doNotRetry = false)
            : base(GetDefaultMessage(), !(doNotRetry), 0)
        { }

        public DatabaseBusyException(string message, bool doNotRetry = false)
            : base(message, !(doNotRetry), 0)
        { }

        public DatabaseBusyException(string message, int errorCode, bool doNotRetry = false)
            : base(message, !doNotRetry, errorCode)
        { }

        public DatabaseBusyException(DbException innerException, bool doNotRetry = false)
            : base(GetDefaultMessage(), !(doNotRetry), innerException)
        { }

        public static string GetDefaultMessage()
        {
            return "The database is in use by another process.";
        }
    }
}
