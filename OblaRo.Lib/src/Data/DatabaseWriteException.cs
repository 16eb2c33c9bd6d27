using System.Data.Common;

namespace OblaRo.Data
{
    /// <summary>
    /// Wraps a failed write caused by disk or network trouble; a write is not retried.
    /// </summary>
    public class DatabaseWriteException : DatabaseException
    {
        /// <summary>
        /// A null message falls back to the default text.
        /// </summary>
        public DatabaseWriteException(string message, DbException innerException)
            : base(message ?? GetDefaultMessage(null), false, innerException)
        { }

        /// <summary>
        /// Names the table when the source is known.
        /// </summary>
        public static string GetDefaultMessage(IRecordSource? source)
        {
            return source == null
                ? "Unable to write to the database due to a disk or network issue."
                : $"Unable to write to the {source.Location} table due to a disk or network issue.";
        }
    }
}
