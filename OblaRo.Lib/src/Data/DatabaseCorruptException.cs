/*
 * Signals a damaged database file with a fixed message, either on its own or wrapping a
 * DbException.
 */
using System.Data.Common;

namespace OblaRo.Data
{
    public class DatabaseCorruptException : DatabaseException
    {
        public DatabaseCorruptException()
            : base(GetDefaultMessage(), false, 0)
        { }

        public DatabaseCorruptException(DbException innerException)
            : base(GetDefaultMessage(), false, innerException)
        { }

        public static string GetDefaultMessage()
        {
            return "The database file is damaged.";
        }
    }
}
