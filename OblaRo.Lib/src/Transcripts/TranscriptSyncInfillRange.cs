namespace OblaRo.Transcripts;

/// <summary>
/// A run of unsynced lines (by index) of one segment and the time known to hold them: it begins at
/// the given video and transcript times and lasts the given duration.
/// </summary>
public sealed class TranscriptSyncInfillRange
{
    public TranscriptSyncInfillRange(RangeI indexRange, int segmentBarcodeId, bool isIntersegment,
        TimeSpan knownVideoBeginTime, TimeSpan knownTranscriptBeginTime, TimeSpan knownDuration)
    {
        IndexRange = indexRange;
        SegmentBarcodeId = segmentBarcodeId;
        IsIntersegment = isIntersegment;
        KnownVideoBeginTime = knownVideoBeginTime;
        KnownTranscriptBeginTime = knownTranscriptBeginTime;
        KnownDuration = knownDuration;
    }

    public RangeI IndexRange { get; }

    public int SegmentBarcodeId { get; }

    /// <summary>
    /// True when the run reaches a segment's edge rather than lying between two synced lines.
    /// </summary>
    public bool IsIntersegment { get; }

    public TimeSpan KnownVideoBeginTime { get; }

    public TimeSpan KnownTranscriptBeginTime { get; }

    public TimeSpan KnownDuration { get; }

    public TimeRange KnownVideoTimeRange => new(KnownVideoBeginTime, KnownVideoBeginTime + KnownDuration);

    public TimeRange KnownTranscriptTimeRange => new(KnownTranscriptBeginTime, KnownTranscriptBeginTime + KnownDuration);

    /// <summary>
    /// What to add to a video time of this run to get its transcript time.
    /// </summary>
    public TimeSpan SegmentTimeOffset => KnownTranscriptBeginTime - KnownVideoBeginTime;
}
