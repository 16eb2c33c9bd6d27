/*
 * Bundles a search's query text, match level, filters, result range and admitted-only flag. It can
 * be copied from any IRecordSearchOptions.
 */
using System.Collections.Immutable;

namespace OblaRo.Data;

public class RecordSearchOptions : IRecordSearchOptions
{
	/// <summary>
	/// Copies references, so the Filters list is shared with the source.
	/// </summary>
	public RecordSearchOptions(IRecordSearchOptions options)
	{
		Query = options.Query;
		Filters = options.Filters;
		ResultRange = options.ResultRange;
		AdmittedMediaOnly = options.AdmittedMediaOnly;
		QueryMatchLevel = options.QueryMatchLevel;
	}

	/// <summary>
	/// The default maxCount gives RangeI(0, int.MaxValue - 1), which differs from the null-range
	/// case below.
	/// </summary>
	public RecordSearchOptions(IReadOnlyList<RecordSearchFilter>? filters = null, int maxCount = int.MaxValue)
		: this(filters, new RangeI(0, maxCount - 1)) { }

	public RecordSearchOptions(IReadOnlyList<RecordSearchFilter>? filters, RangeI? resultRange)
	{
		// Null filters become an empty list, so Filters is never null after construction.
		Filters = filters ?? [];
		ResultRange = resultRange ?? new RangeI(0, int.MaxValue);
	}

	public string? Query { get; set; }

	public RecordSearchQueryMatchLevel QueryMatchLevel { get; set; }

	public IReadOnlyList<RecordSearchFilter> Filters { get; set; }

	public RangeI ResultRange { get; set; }

	public bool AdmittedMediaOnly { get; set; } = false;
}
