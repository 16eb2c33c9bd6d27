using System;
using System.Data.Common;

namespace OblaRo.Data
{
    /// <summary>
    /// Database error that records whether the failed operation may be attempted again.
    /// </summary>
    public class DatabaseException : DbException
    {
        public DatabaseException(string message, bool canRetry, int errorCode)
            : base(message)
        {
            CanRetry = canRetry;
            ErrorCode = errorCode;
        }

        public DatabaseException(string message, bool canRetry, int errorCode, Exception innerException)
            : base(message, innerException)
        {
            CanRetry = canRetry;
            ErrorCode = errorCode;
        }

        public DatabaseException(string message, bool canRetry, DbException innerException)
            : base(message, innerException)
        {
            CanRetry = canRetry;
            // Takes over the code of the wrapped provider exception.
            ErrorCode = innerException.ErrorCode;
        }

        public override int ErrorCode { get; }

        public bool CanRetry { get; }
    }
}
