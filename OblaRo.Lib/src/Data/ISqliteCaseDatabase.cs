namespace OblaRo.Data;

/// <summary>
/// A case database kept in an SQLite file.
/// </summary>
public interface ISqliteCaseDatabase : ICaseDatabase, ISqliteDatabase
{
}
