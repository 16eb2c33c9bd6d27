namespace OblaRo.Data;

/// <summary>
/// The SQL syntax of SQLite: the key of the last inserted row comes from last_insert_rowid().
/// </summary>
public class SqliteExpressionProvider : SqlExpressionProvider
{
    public override string LastPrimaryKey() => "last_insert_rowid()";
}
