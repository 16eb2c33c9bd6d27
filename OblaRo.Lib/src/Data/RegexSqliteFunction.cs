/*
 * Registers a two-argument scalar REGEXP function with SQLite that tests the second argument
 * against the regular expression given first.
 */
namespace OblaRo.Data;

using System.Data.SQLite;

[SQLiteFunction(Name = "REGEXP", Arguments = 2, FuncType = FunctionType.Scalar)]
public class RegexSqliteFunction : SQLiteFunction
{
    public override object Invoke(object[] args)
    {
        if (args.Length != 2)
        {
            throw new ArgumentException("Two string arguments must be provided.", nameof(args));
        }

        // A null argument becomes an empty string, and an empty pattern matches any value.
        string search = args[0]?.ToString() ?? string.Empty;
        string val = args[1]?.ToString() ?? string.Empty;
        return System.Text.RegularExpressions.Regex.IsMatch(val, search);
    }
}
