using OblaRo.Models;

namespace OblaRo.Data;

/// <summary>
/// Orders records twice over: in memory through <see cref="Comparison"/>, and in the database
/// through the expression from <see cref="ToDataExpression"/>; both must give the same order.
/// </summary>
public interface IRecordOrder
{
    /// <summary>
    /// Gets the in-memory comparison of two records.
    /// </summary>
    Comparison<IRecord> Comparison { get; }

    IRecordOrder Clone();

    /// <summary>
    /// Gets the expression that orders the rows, such as "DisplayOrder ASC".
    /// </summary>
    string ToDataExpression(IDataExpressionProvider exp);
}
