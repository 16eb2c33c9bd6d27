namespace OblaRo.Data;

/// <summary>
/// Paging, ordering and filter settings for one load; a null filter or order means none, and
/// MaxCount of int.MaxValue means unlimited.
/// </summary>
public interface IRecordRange
{
	IRecordFilter? Filter { get; }

	IRecordOrder? Order { get; }

	int MaxCount { get; }

	int ExpectedCount { get; }

	int Skip { get; }

	bool HasFilter { get; }

	bool HasOrder { get; }

	bool HasMaxCount { get; }

	bool IsLongRunning { get; }

	/// <summary>
	/// A copy to change; a shallow copy shares the filter and order.
	/// </summary>
	RecordRange Clone(bool deepCopy = false);
}
