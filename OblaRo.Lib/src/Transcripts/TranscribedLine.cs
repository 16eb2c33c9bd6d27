using OblaRo.Transcripts.Gentle;
using OblaRo.ViewModels.Designations;

namespace OblaRo.Transcripts;

/// <summary>
/// One transcript line as an alignment placed it: its segment, its time in that segment's video
/// and in the transcript (the segments laid end to end), the words it holds and a score from 0 to
/// 1. A line without words (nothing in it can be heard) is inaudible.
/// </summary>
public sealed class TranscribedLine
{
    private TranscribedLine(ITranscriptLineViewModel transcriptLine, int segmentBarcodeId, bool isSynced,
        TimeRange transcriptRange, TimeRange videoRange, IReadOnlyList<TranscribedWord> words, float score)
    {
        TranscriptLine = transcriptLine;
        SegmentBarcodeId = segmentBarcodeId;
        IsSynced = isSynced;
        TranscriptRange = transcriptRange;
        VideoRange = videoRange;
        Words = words;
        Score = score;
    }

    /// <summary>
    /// A synced line lasting the given duration from the given transcript and video times.
    /// </summary>
    public static TranscribedLine CreateSynced(ITranscriptLineViewModel transcriptLine, int segmentBarcodeId,
        TimeSpan transcriptBegin, TimeSpan videoBegin, TimeSpan duration, IReadOnlyList<TranscribedWord> words, float score) =>
        new(transcriptLine, segmentBarcodeId, true,
            new TimeRange(transcriptBegin, transcriptBegin + duration),
            new TimeRange(videoBegin, videoBegin + duration),
            words, score);

    /// <summary>
    /// An unsynced line held at one point of the transcript and video, with no score.
    /// </summary>
    public static TranscribedLine CreateUnsynced(ITranscriptLineViewModel transcriptLine, int segmentBarcodeId,
        TimeSpan transcriptTime, TimeSpan videoTime, IReadOnlyList<TranscribedWord> words) =>
        new(transcriptLine, segmentBarcodeId, false,
            new TimeRange(transcriptTime, transcriptTime),
            new TimeRange(videoTime, videoTime),
            words, 0f);

    public override string ToString() => $"{PageLine} #{SegmentBarcodeId} {(IsSynced ? "S" : "U")} {Score:0.00} V({VideoRange}) T({TranscriptRange})";

    public ITranscriptLineViewModel TranscriptLine { get; }

    public PageLine PageLine => TranscriptLine.Item.PageLine;

    public int SegmentBarcodeId { get; }

    public bool IsSynced { get; }

    public bool IsInaudible => Words.Count == 0;

    public float Score { get; }

    public IReadOnlyList<TranscribedWord> Words { get; }

    /// <summary>
    /// The line's time with all segments laid end to end.
    /// </summary>
    public TimeRange TranscriptRange { get; }

    /// <summary>
    /// The line's time within its segment's video.
    /// </summary>
    public TimeRange VideoRange { get; }
}
