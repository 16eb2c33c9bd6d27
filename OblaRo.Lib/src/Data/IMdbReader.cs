using System.Data;

namespace OblaRo.Data;

/// <summary>
/// Reads the rows of one table of an Access (MDB) file.
/// </summary>
public interface IMdbReader : IDataReader
{
    /// <summary>
    /// Opens the table and reads the named fields, in that order.
    /// </summary>
    void Open(string mdbPath, string tableName, IReadOnlyList<string> fieldNames);
}
