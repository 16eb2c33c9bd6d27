namespace OblaRo.Data;

/// <summary>
/// A database kept in an SQLite file.
/// </summary>
public interface ISqliteDatabase : IFileDatabase
{
}
