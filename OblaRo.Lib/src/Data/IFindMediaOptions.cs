using OblaRo.Collections;
using OblaRo.Models;

namespace OblaRo.Data;

/// <summary>
/// Collects exact and partial matches of a media search, up to the MaxCount of its range.
/// </summary>
public interface IFindMediaOptions
{
	/// <summary>
	/// Limits how many matches are collected; null means no limit.
	/// </summary>
	IRecordRange? Range { get; set; }

	bool IncludePartialBarcodeMatchesForChildMedia { get; set; }

	RecordList<IMediaRecord> ExactMatches { get; }

	RecordList<IMediaRecord>? PartialMatches { get; set; }

	int MatchCount { get; }

	bool IsMaxReached { get; }

	int RemainingMatchCapacity { get; }
}
