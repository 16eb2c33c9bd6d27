/*
 * Holds the limits and the growing result lists for a media search. Matches go into ExactMatches
 * and optionally PartialMatches, and MatchCount, IsMaxReached and RemainingMatchCapacity compare
 * their combined size with Range.MaxCount.
 */
using OblaRo.Collections;
using OblaRo.Models;

namespace OblaRo.Data;

public class FindMediaOptions : IFindMediaOptions
{
    public FindMediaOptions (IFindMediaOptions? options)
    {
        Range = options?.Range;
        // The given list object is reused rather than copied, so both option instances add to the
        // same exact-match list; PartialMatches is shared the same way.
        ExactMatches = options?.ExactMatches is null ? [] : options.ExactMatches;
        PartialMatches = options?.PartialMatches;
        IncludePartialBarcodeMatchesForChildMedia = options?.IncludePartialBarcodeMatchesForChildMedia ?? false;
    }
    
    public FindMediaOptions (IRecordRange range) : this()
    {
        this.Range = range;
    }
    
    public FindMediaOptions () : this([])
    { }
    
    public FindMediaOptions (RecordList<IMediaRecord> exactMatches)
    {
        ExactMatches = exactMatches;
    }
    
    public bool IsMaxReached
    {
        get
        {
            // No range, no MaxCount, or a negative MaxCount means no limit. With MaxCount 5, three
            // exact and two partial matches give true.
            if (Range?.MaxCount is not int maxCount || maxCount < 0)
            {
                return false;
            }
            
            return MatchCount >= maxCount;
        }
    }
    
    public static IFindMediaOptions FirstResult
    => new FindMediaOptions()
    {
        Range = RecordRange.First
    };
    
    public IRecordRange? Range { get; set; }
    public bool IncludePartialBarcodeMatchesForChildMedia { get; set; }
    
    public RecordList<IMediaRecord> ExactMatches { get; }
    public RecordList<IMediaRecord>? PartialMatches { get; set; }
    
    public int MatchCount => ExactMatches.Count + (PartialMatches?.Count ?? 0);
    /// <summary>
    /// Without a MaxCount the capacity counts down from int.MaxValue, and it turns negative once
    /// the matches pass the limit.
    /// </summary>
    public int RemainingMatchCapacity => (Range?.MaxCount ?? int.MaxValue) - MatchCount;
}
