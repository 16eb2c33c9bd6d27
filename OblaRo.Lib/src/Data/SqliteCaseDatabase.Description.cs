namespace OblaRo.Data;

/// <summary>Represents an Sqlite database that contains OblaRo 4/5 case data.</summary>
public partial class SqliteCaseDatabase : SqliteDatabase, ISqliteCaseDatabase
{
}
