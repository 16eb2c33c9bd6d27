#nullable enable annotations

using System;
using System.Linq;

using OblaRo.Collections;
using OblaRo.Models;

#nullable restore

namespace OblaRo.ViewModels.Designations;

/// <summary>
/// Immutable sync state for a transcript line; every change goes through a copying method or
/// factory.
/// </summary>
public class TranscriptLineSyncInfo
{
    #region Constructors

    private TranscriptLineSyncInfo(TimeRange videoTimeRange, bool isSynched, bool isSyncModified,
        int segmentBarcodeId, float score = 0f,
        IReadOnlyArray<ITranscriptSyncProblemViewModel>? problems = null,
        WordAlignment? alignment = null, bool isInaudible = false)
    {
        IsInaudible = isInaudible;
        IsSynched = isSynched;
        IsModified = isSyncModified;

        Score = score;
        SegmentBarcodeId = segmentBarcodeId;
        VideoTimeRange = videoTimeRange;
        // Quality is fixed at construction from the sync flag and score, so copies keep it
        // consistent.
        Quality = GetQuality(isSynched, score);

        Problems = problems ?? ReadOnlyArray<ITranscriptSyncProblemViewModel>.Empty;
        Alignment = alignment ?? WordAlignment.Empty;

        // Out-of-range flags are derived from the problem list, so clearing problems also clears
        // these flags.
        IsTimecodeOutOfRange = Problems.Any(p => p.Problem == TranscriptSyncProblem.TimecodeOutOfRange);
        IsSegmentOutOfRange = Problems.Any(p => p.Problem == TranscriptSyncProblem.SegmentOutOfRange);
    }

    /// <summary>Returns a copy with IsModified forced to false.</summary>
    public TranscriptLineSyncInfo Unmodified() => new(
        VideoTimeRange, IsSynched, false, SegmentBarcodeId, Score, Problems, Alignment, IsInaudible);

    /// <summary>Returns a copy with Problems cleared.</summary>
    public TranscriptLineSyncInfo WithoutProblems() => new(
        VideoTimeRange, IsSynched, IsModified, SegmentBarcodeId, Score, null, Alignment, IsInaudible);

    /// <summary>Returns a copy with an explicit problem list.</summary>
    public TranscriptLineSyncInfo WithProblems(IReadOnlyArray<ITranscriptSyncProblemViewModel> problems) => new(
        VideoTimeRange, IsSynched, IsModified, SegmentBarcodeId, Score, problems, Alignment, IsInaudible);

    /// <summary>
    /// Returns a copy with the given segment id, preserving all other fields.
    /// Optionally overrides IsModified.
    /// </summary>
    public TranscriptLineSyncInfo WithSegment(int videoId,
        bool? isModified = null) => new(
        VideoTimeRange, IsSynched, isModified ?? IsModified, videoId, Score, Problems, Alignment, IsInaudible);

    /// <summary>
    /// Returns a copy with a new VideoTimeRange, preserving all other fields.
    /// Optionally overrides the segment id and IsModified.
    /// </summary>
    public TranscriptLineSyncInfo WithVideoTimeRange(TimeRange videoTimeRange,
            int? videoId = null, bool? isModified = null) => new(
        videoTimeRange, IsSynched, isModified ?? IsModified, videoId ?? SegmentBarcodeId, Score, Problems,
        Alignment, IsInaudible);

    #endregion

    #region Static Factory Methods

    /// <summary>
    /// Without alignment data the score defaults to 0, which maps to Unknown quality.
    /// </summary>
    public static TranscriptLineSyncInfo Synched(TimeRange videoTimeRange, int videoId,
        float score = 0f, bool isModified = false) =>
        new(videoTimeRange, isSynched:true, isModified, videoId, score, null, null, false);

    /// <summary>
    /// Carries the alignment score and individual word alignment data; the time range
    /// is the aligned range shifted by the given offset.
    /// </summary>
    public static TranscriptLineSyncInfo Synched(WordAlignment alignment, TimeSpan offset, int videoId, bool isModified = false) =>
        new(new TimeRange(alignment.Range.Begin + offset, alignment.Range.End + offset), isSynched: true, isModified,
            videoId, alignment.Score, null, alignment, false);

    /// <summary>
    /// Uses the given time range rather than calculating an offset.
    /// Carries the alignment score and individual word alignment data.
    /// </summary>
    public static TranscriptLineSyncInfo Synched(WordAlignment alignment, TimeRange videoTimeRange,
            int videoId, bool isModified = false) =>
        new(videoTimeRange, isSynched: true, isModified, videoId, alignment.Score, null, alignment, false);

    /// <summary>
    /// Used when a line is unsynched.
    /// </summary>
    public static TranscriptLineSyncInfo Unsynched(TimeRange videoTimeRange, int videoId,
        bool isModified = false, bool isInaudible = false) =>
        new(videoTimeRange, false, isModified, videoId, 0f, null, null, isInaudible);

    /// <summary>
    /// Empty range and segment 0 mark a line with no video position.
    /// </summary>
    public static TranscriptLineSyncInfo Unsynched(bool isModified = false) =>
        Unsynched(TimeRange.Empty, 0, isModified, false);

    public static TranscriptLineSyncInfo Inaudible(bool isModified = false) =>
        Unsynched(TimeRange.Empty, 0, isModified, true);

    #endregion

    #region Methods

    /// <summary>
    /// Scores outside (0, 1] give Unknown; e.g. 0.5 is Medium, 0.7 is High, 0.2 is Low.
    /// </summary>
    private static TranscriptSyncQuality GetQuality(bool isSynched, float score)
    {
        if (!isSynched) return TranscriptSyncQuality.Unknown;
        if (score is <= 0 or > 1) return TranscriptSyncQuality.Unknown;
        if (score < 0.333f) return TranscriptSyncQuality.Low;
        if (score < 0.666f) return TranscriptSyncQuality.Medium;
        return TranscriptSyncQuality.High;
    }

    #endregion

    #region Properties

    public TranscriptSyncQuality Quality { get; }
    public WordAlignment? Alignment { get; }

    /// <summary>
    /// The alignment score in [0, 1]. A score of 0 means the quality is unknown.
    /// </summary>
    public float Score { get; }

    public int SegmentBarcodeId { get; }
    public TimeRange VideoTimeRange { get; }
    public bool IsSynched { get; }
    public bool IsModified { get; }
    public bool IsInaudible { get; }
    public bool IsTimecodeOutOfRange { get; }
    public bool IsSegmentOutOfRange { get; }
    public IReadOnlyArray<ITranscriptSyncProblemViewModel> Problems { get; }
    public bool HasProblems => Problems.Count > 0;

    public ITranscriptSyncProblemViewModel? FirstTimecodeProblem =>
        Problems.FirstOrDefault(p => p.Problem == TranscriptSyncProblem.TimecodeOutOfRange);

    public ITranscriptSyncProblemViewModel? FirstSegmentProblem =>
        Problems.FirstOrDefault(p => p.Problem == TranscriptSyncProblem.SegmentOutOfRange);

    #endregion
}
