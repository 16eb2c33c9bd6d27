using OblaRo.Collections;
using OblaRo.ViewModels.Designations;

namespace OblaRo.Transcripts;

/// <summary>
/// Sync information for a transcript video line
/// </summary>
public class TranscriptLineSyncInfo
{
	/// <summary>
	/// The quality of the match based on its score
	/// </summary>
	public TranscriptSyncQuality Quality { get; }

	/// <summary>
	/// The audio transcription
	/// </summary>
	public TranscribedLine Transcription { get; }

	/// <summary>
	/// Confidence score of the transcription
	/// </summary>
	public float Score { get; }

	/// <summary>
	/// ID of the segment
	/// </summary>
	public int SegmentBarcodeId { get; }

	/// <summary>
	/// The start / end of the line in the video
	/// </summary>
	public TimeRange VideoTimeRange { get; }

	/// <summary>
	/// True if synced by script
	/// </summary>
	public bool IsSynced { get; }

	/// <summary>
	/// True if the line was modified
	/// </summary>
	public bool IsModified { get; }

	/// <summary>
	/// True if the line was changed to inaudible
	/// </summary>
	public bool IsInaudible { get; }

	/// <summary>
	/// True if the line contains a problem with the time frame
	/// </summary>
	public bool IsTimecodeOutOfRange { get; }

	/// <summary>
	/// True if the segment ID is invalid
	/// </summary>
	public bool IsSegmentOutOfRange { get; }

	/// <summary>
	/// The problems that the strategy has identified
	/// </summary>
	public IReadOnlyArray<ITranscriptSyncProblemViewModel> Problems { get; }

	/// <summary>
	/// True if there are any problems
	/// </summary>
	public bool HasProblems => Problems.Count > 0;

	/// <summary>
	/// The first time-code problem found
	/// </summary>
	public ITranscriptSyncProblemViewModel FirstTimecodeProblem => Problems.FirstOrDefault(p => p.Problem
		is TranscriptSyncProblem.TimecodeOutOfRange);

	/// <summary>
	/// The first segment problem found
	/// </summary>
	public ITranscriptSyncProblemViewModel FirstSegmentProblem => Problems.FirstOrDefault(p => p.Problem
		is TranscriptSyncProblem.SegmentOutOfRange);

	/// <summary>
	/// Problem flags are derived from the problems list here, so every With* copy recomputes them
	/// and they can never disagree with Problems.
	/// </summary>
	private TranscriptLineSyncInfo(TimeRange videoTimeRange, bool isSynched, bool isSyncModified, int segmentBarcodeId, 
		float score = 0f, IReadOnlyArray<ITranscriptSyncProblemViewModel> problems = null, TranscribedLine transcription = null,
		bool isInaudible = false)
	{
		IsInaudible = isInaudible;
		IsSynced = isSynched;
		IsModified = isSyncModified;
		Score = score;
		SegmentBarcodeId = segmentBarcodeId;
		VideoTimeRange = videoTimeRange;
		// Quality is derived, never passed in: an unsynced line is always Unknown whatever its
		// score.
		Quality = GetQuality(isSynched, score);
		// Null problems become the shared empty array, so HasProblems and the flag checks never
		// see null.
		Problems = problems ?? ReadOnlyArray<ITranscriptSyncProblemViewModel>.Empty;
		Transcription = transcription;
		// These flags are derived from the list, so WithoutProblems clears them and WithProblems
		// sets them.
		IsTimecodeOutOfRange = Problems.Any(p => p.Problem is TranscriptSyncProblem.TimecodeOutOfRange);
		IsSegmentOutOfRange = Problems.Any(p => p.Problem is TranscriptSyncProblem.SegmentOutOfRange);
	}

	/// <summary>
	/// Build a copy of this object with no modifications
	/// </summary>
	public TranscriptLineSyncInfo Unmodified() => new(VideoTimeRange, IsSynced, false, SegmentBarcodeId, Score, Problems, Transcription,
		IsInaudible);

	/// <summary>
	/// Build a copy of this object with the problems removed
	/// </summary>
	public TranscriptLineSyncInfo WithoutProblems() => new(VideoTimeRange, IsSynced, IsModified, SegmentBarcodeId, 
		Score, problems: null, Transcription, IsInaudible);

	/// <summary>
	/// Build a copy of this object with new problems
	/// </summary>
	public TranscriptLineSyncInfo WithProblems(IReadOnlyArray<ITranscriptSyncProblemViewModel> problems) => new(VideoTimeRange, IsSynced, 
		IsModified, SegmentBarcodeId, Score, problems, Transcription, IsInaudible);

	/// <summary>
	/// Build a copy of this object with a new segment
	/// </summary>
	public TranscriptLineSyncInfo WithSegment(int videoId, bool? isModified = null) => new(VideoTimeRange, IsSynced, 
		isModified ?? IsModified, videoId, Score, Problems, Transcription, IsInaudible);

	/// <summary>
	/// Build a copy of this object with a new video time range
	/// </summary>
	public TranscriptLineSyncInfo WithVideoTimeRange(TimeRange videoTimeRange, int? videoId = null, bool? isModified = null) => new(videoTimeRange,
		IsSynced, isModified ?? IsModified, videoId ?? SegmentBarcodeId, Score, Problems, Transcription, IsInaudible);

	/// <summary>
	/// Create a new match from a job result
	/// </summary>
	public static TranscriptLineSyncInfo Synced(TimeRange videoTimeRange, int videoId, float score = 0f, bool isModified = false) => 
		new(videoTimeRange, true, isModified, videoId, score);

	/// <summary>
	/// Convert a line from a job result into a synced match
	/// </summary>
	public static TranscriptLineSyncInfo Synced(TranscribedLine line, bool isModified = false) => new(line.VideoRange, true, 
		isModified, line.SegmentBarcodeId, line.Score, transcription: line);

	/// <summary>
	/// Convert a line from a job result into a un-synced match
	/// </summary>
	public static TranscriptLineSyncInfo Unsynced(TranscribedLine line, bool isModified = false) => new(line.VideoRange, false, 
		isModified, line.SegmentBarcodeId, line.Score, transcription: line, isInaudible: line.IsInaudible);

	/// <summary>
	/// A empty match
	/// </summary>
	public static TranscriptLineSyncInfo Unsynced(TimeRange videoTimeRange, int videoId, bool isModified = false) => new(videoTimeRange, false, isModified, 
		videoId);

	/// <summary>
	/// A empty match
	/// </summary>
	public static TranscriptLineSyncInfo Unsynced(bool isModified = false) => new(TimeRange.Empty, false, isModified, 0);

	/// <summary>
	/// An empty match
	/// </summary>
	public static TranscriptLineSyncInfo Inaudible(bool isModified = false) => new(TimeRange.Empty, false, isModified, 
		0, isInaudible: true);

	/// <summary>
	/// Calculate the quality of the match from the score
	/// </summary>
	private static TranscriptSyncQuality GetQuality(bool isSynched, float score)
	{
		// Scores outside (0, 1] are treated as no score rather than clamped, so 0 and 1.5 both
		// give Unknown.
		if (!isSynched || score <= 0f || score > 1f)
			return TranscriptSyncQuality.Unknown;

		// The bands are half-open, with the lower bound included: 0.39 is Unknown, 0.4 is Low, 0.6
		// is Medium, 0.8 to 1.0 is High.
		if (score < TranscriptSyncQuality.Low.GetMinScore())
			return TranscriptSyncQuality.Unknown;

		if (score < TranscriptSyncQuality.Medium.GetMinScore())
			return TranscriptSyncQuality.Low;

		// Checked from the lowest band upward, so each test only needs the upper bound of the band
		// before it.
		if (score < TranscriptSyncQuality.High.GetMinScore())
			return TranscriptSyncQuality.Medium;

		return TranscriptSyncQuality.High;
	}
}
