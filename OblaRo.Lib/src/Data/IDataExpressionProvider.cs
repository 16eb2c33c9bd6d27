/*
 * Turns field names and values into expression strings, the kind a SQL WHERE clause or similar
 * statement takes. Filters, aggregates, ordering, null, disjunction and journal-mode text are each
 * produced as separate strings, so callers compose a query by combining these results rather than
 * writing the syntax themselves.
 */
using System;
using System.Collections.Generic;
using OblaRo.Settings;

namespace OblaRo.Data;

public interface IDataExpressionProvider
{
    /// <summary>
    /// value is nullable, like the value parameters of the FilterNumeric overloads.
    /// </summary>
    string FilterDateTime(string fieldName, DateTime? value, ComparisonOperator op);

    string FilterNumeric(string fieldName, int? value, ComparisonOperator op);

    string FilterNumeric(string fieldName, float? value, ComparisonOperator op);

    string FilterNumericEqualsAny(string fieldName, IReadOnlyList<int> values);

    /// <summary>
    /// Same as the overload above, but each listed value may be null.
    /// </summary>
    string FilterNumericEqualsAny(string fieldName, IReadOnlyList<int?> values);

    string FilterNumericBetween(string fieldName, RangeI range);

    string FilterNumericBetweenAny(string fieldName, IReadOnlyList<RangeI> ranges);

    string FilterNumericBitFlag(string fieldName, int flags, bool hasFlags);

    string FilterTextMatches(string fieldName, string value);

    string FilterTextMatchesAny(string fieldName, IReadOnlyList<string> values);

    string FilterTextMatchesRegex(string fieldName, string regex);

    string FilterTextBeginsWith(string fieldName, string value);

    string FilterTextContains(string fieldName, string value);

    /// <summary>
    /// fieldName defaults to null, so Count can be called without naming a field.
    /// </summary>
    string Count(string fieldName = null);

    string Lower(string fieldName);

    string Max(string fieldName);

    /// <summary>
    /// isDescending defaults to false, so ordering is ascending unless true is passed.
    /// </summary>
    string Order(string fieldName, bool isDescending = false);

    string Null();

    /// <summary>
    /// Combines several expressions, such as Filter results, into one string.
    /// </summary>
    string Or(IEnumerable<string> expressions);

    string JournalMode(DatabaseJournalMode mode);

    string LastPrimaryKey();
}
