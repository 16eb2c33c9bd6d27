/*
 * Holds the results of a tree search in a fixed form: the number of matches, the range of results,
 * whether more results exist and whether the search was cancelled.
 */
using OblaRo.Collections;
namespace OblaRo.ViewModels;
public class TreeSearchResultInfo
{
	public TreeSearchResultInfo(
		int count,
		RangeI resultRange,
		bool areMoreResultsAvailable = false,
		bool didCancel = false)
	{
		Count = count;
		ResultRange = resultRange;
		AreMoreResultsAvailable = areMoreResultsAvailable;
		DidCancel = didCancel;
	}
	public RangeI ResultRange { get; }
	public int Count { get; }
	public bool AreMoreResultsAvailable { get; }
	public bool DidCancel { get; }
}
