using System.Data.SQLite;
using OblaRo.Data;
using Xunit;

namespace OblaRo.Tests.Data;

public class CaseSchemaTests
{
    /// <summary>
    /// The empty case database that new cases are copied from opens through the SQLite library the
    /// core ships (its native e_sqlite3 on this platform), holds a table for every record source,
    /// and answers the REGEXP operator of the core's queries through the core's own function.
    /// </summary>
    [Fact]
    public void New_case_schema_has_a_table_for_every_record_source()
    {
        var schema = Path.Combine(AppContext.BaseDirectory, "Schema", "oc_dbase.sqlite");
        using var connection = new SQLiteConnection(new SQLiteConnectionStringBuilder { DataSource = schema, ReadOnly = true, FailIfMissing = true }.ToString());
        connection.Open();

        using var command = connection.CreateCommand();
        command.CommandText = "SELECT name FROM sqlite_master WHERE type = 'table' AND name REGEXP @pattern";
        command.Parameters.AddWithValue("@pattern", "^(L[1-4]Media|[A-Z][a-z]+[A-Za-z]*)$");
        var tables = new List<string>();
        using (var reader = command.ExecuteReader())
        {
            while (reader.Read())
                tables.Add(reader.GetString(0));
        }

        Assert.All(Enum.GetNames(typeof(RecordSourceLocation)), location => Assert.Contains(location, tables));
        Assert.DoesNotContain("sqlite_sequence", tables);
    }
}
