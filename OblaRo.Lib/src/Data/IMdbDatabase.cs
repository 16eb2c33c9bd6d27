namespace OblaRo.Data;

/// <summary>
/// A read-only database kept in an Access (MDB) file.
/// </summary>
public interface IMdbDatabase : IFileDatabase
{
}
