/*
 * Describes which records a query returns: an optional filter, an optional order, a skip count and
 * a maximum count. Every constructor funnels into the three-argument one. The count-only overloads
 * first turn maxCount into a RangeI through CreateRange. The main constructor then reads that
 * range's Begin as Skip and its Length as MaxCount.
 */
using OblaRo.Extensions;

namespace OblaRo.Data;

public class RecordRange : IRecordRange
{
	public static IRecordRange Default { get; } = new RecordRange();

	public static IRecordRange First { get; } = new RecordRange(maxCount: 1);

	public RecordRange(int? maxCount = null) : this(null, null, CreateRange(maxCount)) { }

	public RecordRange(IRecordFilter? filter, int? maxCount = null) : this(filter, null, CreateRange(maxCount)) { }

	public RecordRange(RangeI recordRange) : this(null, null, recordRange) { }

	public RecordRange(IRecordFilter? filter, RangeI recordRange) : this(filter, null, recordRange) { }

	public RecordRange(IRecordFilter? filter, IRecordOrder? order, RangeI? range = null)
	{
		Filter = filter;
		Order = order;
		// With no range at all, MaxCount is int.MaxValue and Skip is 0, which HasMaxCount reads as
		// no limit.
		MaxCount = range.HasValue ? range.GetValueOrDefault().Length : int.MaxValue;
		Skip = range.HasValue ? range.GetValueOrDefault().Begin : 0;
	}

	private static RangeI CreateRange(int? maxCount)
	{
		// Zero gives RangeI.Empty and null gives a range ending at int.MaxValue. Any other value n
		// gives RangeI(0, n - 1), so 10 becomes RangeI(0, 9).
		return maxCount switch
       {
           0 => RangeI.Empty,
           null => new RangeI(0, int.MaxValue),
           _ => new RangeI(0, maxCount.Value - 1)
       };
	}
	public IRecordFilter? Filter { get; set; }

	public IRecordOrder? Order { get; set; }

	public int MaxCount { get; set; } = int.MaxValue;

	public int ExpectedCount { get; set; } = 0;

	public int Skip { get; set; } = 0;

	public bool HasFilter => Filter != null;

	public bool HasOrder => Order != null;

	/// <summary>
	/// Only values from 0 to int.MaxValue - 1 count as a limit; negative values are treated like no
	/// limit.
	/// </summary>
	public bool HasMaxCount => MaxCount < int.MaxValue && MaxCount >= 0;

	public bool IsLongRunning { get; set; } = false;

	public RecordRange Clone(bool deepCopy = false)
	{
		// The parameterless constructor sets defaults first; the initializer then overwrites every
		// settable property.
		return new RecordRange
		{
			Filter = deepCopy ? this.Filter?.Clone() : this.Filter,
			Order = deepCopy ? this.Order?.Clone() : this.Order,
			ExpectedCount = this.ExpectedCount,
			MaxCount = this.MaxCount,
			Skip = this.Skip,
			IsLongRunning = this.IsLongRunning
		};
	}
}
