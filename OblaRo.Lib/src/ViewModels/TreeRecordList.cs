/*
 * Lists case records as tree children and adds hidden media filtering and type-to-select on top of
 * the generic view model list. SetSelection scans the expanded descendants in order for the first
 * node whose label starts with the typed text, selects that node and scrolls it into view. Compare
 * gives the prefix test and orders results, reversing the sign for media when the sort is
 * descending.
 */
using System;
using System.Linq;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Models;
namespace OblaRo.ViewModels;
public class TreeRecordList : TreeItemViewModelList<ITreeRecordViewModel, ICaseRecord>
{
	public TreeRecordList(ITreeRecordViewModel owner)
		: base(owner)
	{ }
	protected new RecordList<ICaseRecord> ItemsInternal
		=> base.ItemsInternal as RecordList<ICaseRecord>;
	public new IReadOnlyRecordList<ICaseRecord> Items
		=> base.Items as IReadOnlyRecordList<ICaseRecord>;
	public new ITreeRecordViewModel Owner
		=> base.Owner as ITreeRecordViewModel;
	public override bool TryAddItems(IReadOnlyArray<ICaseRecord> items)
	{
		// Non-media records always pass, and media records pass only when they are not hidden.
		items = items
			.Where(i => i is not IL1Media m || m is { IsHidden: false })
			.ToReadOnly();
		return base.TryAddItems(items);
	}
	public override bool SetSelection(string searchText, System.Threading.CancellationToken token = default)
	{
		bool isTypeToSelectEnabled = Owner?.TreeContext.FileManager.AppSettings.MediaBar.IsTypeToSelectEnabled is true;
		if (!isTypeToSelectEnabled)
			return false;
		var selected = SelectedDescendants.FirstOrDefault();
		// If the current selection already starts with the typed text, it is kept, so typing more
		// letters of the same label doesn't jump away.
		if (selected is not null
			&& Compare(searchText, selected) == 0)
			return true;
		var nodes = ExpandedDescendants;
		int index = Find(nodes, searchText, 0, nodes.Count - 1);
		if (index >= 0)
		{
			var match = nodes[index];
			SetSelection(match.AsReadOnlyArrayOf(), token);
			match.BringIntoView(false);
		}
		// Returns true whether or not a match was found, so it only reports that type-to-select
		// handled the input.
		return true;
	}
	protected override IObservableList<ICaseRecord> CreateItemsList()
		=> new RecordList<ICaseRecord>();
	/// <summary>
	/// Linear scan of the inclusive range that returns the first matching index, or -1. An empty
	/// list gives endIndex -1, so the loop never runs.
	/// </summary>
	private static int Find(IReadOnlyArray<ITreeRecordViewModel> nodes, string searchText, int beginIndex, int endIndex)
	{
		int result = -1;
		for (int index = beginIndex; index <= endIndex; index++)
		{
			var node = nodes[index];
			if (Compare(searchText, node) == 0)
			{
				result = index;
				break;
			}
		}
		return result;
	}
	private static int FindFirstmostContiguousMatch(
		IReadOnlyArray<ITreeRecordViewModel> nodes,
		string searchText,
		int index)
	{
		if (index <= 0)
			return index;
		var prev = nodes[index - 1];
		return Compare(searchText, prev) == 0 ? FindFirstmostContiguousMatch(nodes, searchText, index - 1) : index;
	}
	private static int Compare(string searchText, ITreeRecordViewModel node)
	{
		// Blank search text never counts as a match.
		if (string.IsNullOrWhiteSpace(searchText))
			return 1;
		var settings = node?.TreeContext.Settings;
		string? s = node?.Item is not null ? Record.GetLabel(node.Item, settings) : null;
		s ??= node?.DisplayName ?? string.Empty;
		if (string.IsNullOrWhiteSpace(s))
		{
			return -1;
		}
		else if (s.Length < searchText.Length)
		{
			return -1;
		}
		// This compares only the prefix, so "ab" against "Abc" checks two characters ignoring case
		// and gives 0, a match.
		int length = Math.Min(searchText.Length, s.Length);
		int result = string.Compare(
			searchText,
			0,
			s,
			0,
			length,
			StringComparison.OrdinalIgnoreCase);
		// Flipping the sign changes only the order, not which nodes match.
		if (node.Item is IL1Media && settings.IsL1SortAscending is false)
			result = -result;
		return result;
	}
}
