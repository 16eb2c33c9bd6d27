/*
 * Records the outcome of a transcript-to-video sync for XML: who ran it and with which version,
 * when, how long it took, the page-line and time ranges covered, and line counts and scores. The
 * constructor wraps each TranscriptSyncInfo field. CopyTo applies only the fields whose wrapper
 * holds a value onto an existing TranscriptSyncInfo, leaving the rest untouched. The two text
 * fields use StringDto; the others use ValueDto, including the PageLineRange and TimeRange
 * structs.
 */
using OblaRo.Models;

namespace OblaRo.Dto;

[System.Xml.Serialization.XmlType("SyncInfo")]
public class TranscriptSyncInfoDto : CreateableDto<TranscriptSyncInfo>
{
    /// <summary>
    /// Parameterless constructor for XmlSerializer. All wrappers start null and count as absent in
    /// CopyTo.
    /// </summary>
    public TranscriptSyncInfoDto() : base()
    {
    }

    /// <summary>
    /// Counts and rates are stored as given. Nothing here checks that, say, SynchedLineCount plus
    /// SkippedLineCount fits within TotalLineCount.
    /// </summary>
    public TranscriptSyncInfoDto(TranscriptSyncInfo source)
    {
        SynchedByVersion = Dto.Create(source.SynchedByVersion);
        SynchedBy = Dto.Create(source.SynchedBy);
        SynchedOn = Dto.Create(source.SynchedOn);
        SynchedTranscriptRange = Dto.Create(source.SynchedTranscriptRange);
        SynchedVideoRange = Dto.Create(source.SynchedVideoRange);
        SynchableLineCountInRange = Dto.Create(source.SynchableLineCountInRange);
        Score = Dto.Create(source.Score);
        MaxContiguousSkippedLineCount = Dto.Create(source.MaxContiguousSkippedLineCount);
        MaxContiguousSkippedLineRange = Dto.Create(source.MaxContiguousSkippedLineRange);
        SynchRuntime = Dto.Create(source.SynchRuntime);
        SynchRate = Dto.Create(source.SynchRate);
        SynchedLineCount = Dto.Create(source.SynchedLineCount);
        SkippedLineCount = Dto.Create(source.SkippedLineCount);
        UnsynchedBeginLineCount = Dto.Create(source.UnsynchedBeginLineCount);
        UnsynchedEndLineCount = Dto.Create(source.UnsynchedEndLineCount);
        TotalLineCount = Dto.Create(source.TotalLineCount);
        SynchableLinePercent = Dto.Create(source.SynchableLinePercent);
    }

    /// <summary>
    /// A null or empty wrapper makes TryGetValue return false. A file that lacks SynchRuntime, for
    /// example, leaves the destination's existing SynchRuntime in place.
    /// </summary>
    public override void CopyTo(TranscriptSyncInfo destination, bool deepCopy = false)
    {
        // The string fields go through StringDto rather than ValueDto, because ValueDto requires a
        // struct type argument and string is not one.
        if (SynchedByVersion.TryGetValue(out string synchedByVersion))
            destination.SynchedByVersion = synchedByVersion;

        if (SynchedBy.TryGetValue(out string synchedBy))
            destination.SynchedBy = synchedBy;

        if (SynchedOn.TryGetValue(out var synchedOn))
            destination.SynchedOn = synchedOn;

        // Range fields are struct values assigned whole, not rebuilt from their ends.
        if (SynchedTranscriptRange.TryGetValue(out var synchedTranscriptRange))
            destination.SynchedTranscriptRange = synchedTranscriptRange;

        if (SynchedVideoRange.TryGetValue(out var synchedVideoRange))
            destination.SynchedVideoRange = synchedVideoRange;

        if (SynchableLineCountInRange.TryGetValue(out int synchableLineCountInRange))
            destination.SynchableLineCountInRange = synchableLineCountInRange;

        if (Score.TryGetValue(out float score))
            destination.Score = score;

        if (MaxContiguousSkippedLineCount.TryGetValue(out int maxContiguousSkippedLineCount))
            destination.MaxContiguousSkippedLineCount = maxContiguousSkippedLineCount;

        if (MaxContiguousSkippedLineRange.TryGetValue(out var maxContiguousSkippedLineRange))
            destination.MaxContiguousSkippedLineRange = maxContiguousSkippedLineRange;

        // SynchedOn and SynchRuntime keep their DateTime and TimeSpan types. Conversion to and
        // from text is left to ValueDto's ReadXml and WriteXml.
        if (SynchRuntime.TryGetValue(out var synchRuntime))
            destination.SynchRuntime = synchRuntime;

        if (SynchRate.TryGetValue(out float synchRate))
            destination.SynchRate = synchRate;

        if (SynchedLineCount.TryGetValue(out int synchedLineCount))
            destination.SynchedLineCount = synchedLineCount;

        if (SkippedLineCount.TryGetValue(out int skippedLineCount))
            destination.SkippedLineCount = skippedLineCount;

        if (UnsynchedBeginLineCount.TryGetValue(out int unsynchedBeginLineCount))
            destination.UnsynchedBeginLineCount = unsynchedBeginLineCount;

        if (UnsynchedEndLineCount.TryGetValue(out int unsynchedEndLineCount))
            destination.UnsynchedEndLineCount = unsynchedEndLineCount;

        if (TotalLineCount.TryGetValue(out int totalLineCount))
            destination.TotalLineCount = totalLineCount;

        // SynchableLinePercent and Score are floats copied as stored; no scaling between fraction
        // and percent happens here.
        if (SynchableLinePercent.TryGetValue(out float synchableLinePercent))
            destination.SynchableLinePercent = synchableLinePercent;
    }

    /// <summary>
    /// SynchedBy and SynchedByVersion are the only string-valued fields; every other field is a
    /// ValueDto of a struct.
    /// </summary>
    public StringDto SynchedBy
    {
        get;
        set;
    }

    public StringDto SynchedByVersion
    {
        get;
        set;
    }

    public ValueDto<DateTime> SynchedOn
    {
        get;
        set;
    }

    public ValueDto<TimeSpan> SynchRuntime
    {
        get;
        set;
    }

    public ValueDto<float> SynchRate
    {
        get;
        set;
    }

    public ValueDto<PageLineRange> SynchedTranscriptRange
    {
        get;
        set;
    }

    public ValueDto<TimeRange> SynchedVideoRange
    {
        get;
        set;
    }

    public ValueDto<int> SynchableLineCountInRange
    {
        get;
        set;
    }

    public ValueDto<int> MaxContiguousSkippedLineCount
    {
        get;
        set;
    }

    public ValueDto<PageLineRange> MaxContiguousSkippedLineRange
    {
        get;
        set;
    }

    public ValueDto<int> SynchedLineCount
    {
        get;
        set;
    }

    public ValueDto<int> SkippedLineCount
    {
        get;
        set;
    }

    public ValueDto<int> UnsynchedBeginLineCount
    {
        get;
        set;
    }

    public ValueDto<int> UnsynchedEndLineCount
    {
        get;
        set;
    }

    public ValueDto<int> TotalLineCount
    {
        get;
        set;
    }

    public ValueDto<float> SynchableLinePercent
    {
        get;
        set;
    }

    public ValueDto<float> Score
    {
        get;
        set;
    }
}
