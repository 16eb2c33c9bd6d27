using OblaRo.Models;

namespace OblaRo.Data;

/// <summary>
/// Selects records twice over: in memory through IsMatch, and in the database through the
/// expression from ToDataExpression; both must pick the same records.
/// </summary>
public interface IRecordFilter
{
	/// <summary>
	/// True when the filter can match nothing, so the query may be skipped.
	/// </summary>
	bool ExcludesAllRecords { get; }

	IRecordFilter Clone();

	bool IsMatch(IRecord record);

	bool IsValidForSource(IRecordSource? source);

	string ToDataExpression(IDataExpressionProvider exp);
}
