/*
 * Builds plain SQL fragments for filters, aggregates, ordering and journal mode. Null values
 * become IS NULL or IS NOT NULL tests, lists of values become chunked IN clauses joined by Or, and
 * empty input becomes the always-false 0=1. Members are virtual, so a derived provider can replace
 * single fragments.
 */
using System.Globalization;
using OblaRo.Settings;

namespace OblaRo.Data;

/// <summary>
/// Builds expression fragments in plain SQL. Numbers are written as invariant literals; text is
/// written as a quoted literal with its quotes doubled, so a value can never end the literal.
/// </summary>
public class SqlExpressionProvider : IDataExpressionProvider
{
    /// <summary>
    /// The date goes through DataValue.Serialize and is then quoted as text.
    /// </summary>
    public virtual string FilterDateTime(string fieldName, DateTime? value, ComparisonOperator op)
        => value is null ? NullComparison(fieldName, op) : $"{fieldName}{Operator(op)}{Text(DataValue.Serialize(value.Value))}";

    public virtual string FilterNumeric(string fieldName, int? value, ComparisonOperator op)
        => value is null ? NullComparison(fieldName, op) : $"{fieldName}{Operator(op)}{Number(value.Value)}";

    /// <summary>
    /// The R format writes a float that reads back to the same value, and the invariant culture
    /// keeps the decimal point a dot.
    /// </summary>
    public virtual string FilterNumeric(string fieldName, float? value, ComparisonOperator op)
        => value is null ? NullComparison(fieldName, op) : $"{fieldName}{Operator(op)}{value.Value.ToString("R", CultureInfo.InvariantCulture)}";

    /// <summary>
    /// Duplicates are dropped first; for example, [3,3,7] gives F IN (3,7).
    /// </summary>
    public virtual string FilterNumericEqualsAny(string fieldName, IReadOnlyList<int> values)
        => AnyOf(fieldName, values.Distinct().Select(Number).ToList());

    public virtual string FilterNumericEqualsAny(string fieldName, IReadOnlyList<int?> values)
    {
        var numbers = AnyOf(fieldName, values.Where(v => v.HasValue).Distinct().Select(v => Number(v!.Value)).ToList());
        // IN never matches NULL, so a null in the list adds an IS NULL branch; for example,
        // [1,null] gives (F IS NULL OR F=1).
        return values.Any(v => !v.HasValue) ? $"({fieldName} IS NULL OR {numbers})" : numbers;
    }

    /// <summary>
    /// An empty range gives 0=1; BETWEEN includes both ends.
    /// </summary>
    public virtual string FilterNumericBetween(string fieldName, RangeI range)
        => range.IsEmpty ? "0=1" : $"{fieldName} BETWEEN {Number(range.Begin)} AND {Number(range.End)}";

    public virtual string FilterNumericBetweenAny(string fieldName, IReadOnlyList<RangeI> ranges)
        => Or(ranges.Select(r => FilterNumericBetween(fieldName, r)));

    /// <summary>
    /// With hasFlags set, every given bit must be set, so flags 6 gives (F &amp; 6)=6; without it,
    /// none may be set, giving (F &amp; 6)=0.
    /// </summary>
    public virtual string FilterNumericBitFlag(string fieldName, int flags, bool hasFlags)
        => $"({fieldName} & {Number(flags)})={(hasFlags ? Number(flags) : "0")}";

    public virtual string FilterTextMatches(string fieldName, string value)
        => $"{Lower(fieldName)}={Lower(Text(value))}";

    public virtual string FilterTextMatchesAny(string fieldName, IReadOnlyList<string> values)
    {
        // Non-null values compare in lower case, and a null in the list becomes an IS NULL test on
        // the raw field.
        var texts = AnyOf(Lower(fieldName), values.Where(v => v != null).Distinct().Select(v => Lower(Text(v))).ToList());
        return values.Any(v => v == null) ? $"({fieldName} IS NULL OR {texts})" : texts;
    }

    public virtual string FilterTextMatchesRegex(string fieldName, string regex)
        => $"{fieldName} REGEXP {Text(regex)}";

    /// <summary>
    /// Wildcards in the value are escaped with a backslash that ESCAPE declares, so a_b matches
    /// only literally.
    /// </summary>
    public virtual string FilterTextBeginsWith(string fieldName, string value)
        => $"{fieldName} LIKE {Text(EscapeLike(value) + "%")} ESCAPE '\\'";

    public virtual string FilterTextContains(string fieldName, string value)
        => $"{fieldName} LIKE {Text("%" + EscapeLike(value) + "%")} ESCAPE '\\'";

    public virtual string Count(string? fieldName = null) => $"COUNT({fieldName ?? "*"})";

    public virtual string Lower(string fieldName) => $"LOWER({fieldName})";

    public virtual string Max(string fieldName) => $"MAX({fieldName})";

    public virtual string Order(string fieldName, bool isDescending = false) => $"{fieldName} {(isDescending ? "DESC" : "ASC")}";

    public virtual string Null() => "NULL";

    public virtual string Or(IEnumerable<string> expressions)
    {
        var list = expressions.ToList();
        // No expressions give 0=1, one is returned bare, and more are wrapped in parentheses so
        // they stay grouped inside an AND.
        return list.Count switch
        {
            0 => "0=1",
            1 => list[0],
            _ => "(" + string.Join(" OR ", list) + ")",
        };
    }

    /// <summary>
    /// Other modes use their enum name in upper case.
    /// </summary>
    public virtual string JournalMode(DatabaseJournalMode mode) => mode switch
    {
        DatabaseJournalMode.WriteAheadLog => "WAL",
        DatabaseJournalMode.Default => "DELETE",
        _ => mode.ToString().ToUpperInvariant(),
    };

    public virtual string LastPrimaryKey() => "@@IDENTITY";

    /// <summary>
    /// Writes the text as a quoted literal, doubling any quote inside it.
    /// </summary>
    protected virtual string Text(string value) => "'" + value.Replace("'", "''") + "'";

    protected static string Number(int value) => value.ToString(CultureInfo.InvariantCulture);

    protected static string Operator(ComparisonOperator op) => op switch
    {
        ComparisonOperator.NotEqualTo => "<>",
        ComparisonOperator.EqualTo => "=",
        ComparisonOperator.GreaterThan => ">",
        ComparisonOperator.GreaterThanOrEqualTo => ">=",
        ComparisonOperator.LessThan => "<",
        ComparisonOperator.LessThanOrEqualTo => "<=",
        _ => throw new ArgumentOutOfRangeException(nameof(op)),
    };

    /// <summary>
    /// NotEqualTo gives IS NOT NULL; every other operator gives IS NULL.
    /// </summary>
    private static string NullComparison(string fieldName, ComparisonOperator op)
        => op == ComparisonOperator.NotEqualTo ? $"{fieldName} IS NOT NULL" : $"{fieldName} IS NULL";

    /// <summary>
    /// Lists at most 1000 values per IN, joined by OR; one value is a plain equality.
    /// </summary>
    private string AnyOf(string fieldName, IReadOnlyList<string> literals)
    {
        if (literals.Count == 0)
            return "0=1";
        if (literals.Count == 1)
            return $"{fieldName}={literals[0]}";
        var lists = new List<string>();
        // For example, 2500 values give IN lists of 1000, 1000 and 500, joined by Or.
        for (var i = 0; i < literals.Count; i += 1000)
            lists.Add($"{fieldName} IN ({string.Join(",", literals.Skip(i).Take(1000))})");
        return Or(lists);
    }

    /// <summary>
    /// Backslash is escaped first; otherwise the backslashes added for % and _ would be doubled
    /// again.
    /// </summary>
    private static string EscapeLike(string value)
        => value.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_");
}
