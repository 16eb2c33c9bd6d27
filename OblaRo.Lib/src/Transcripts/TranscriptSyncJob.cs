using OblaRo.Threading;
using OblaRo.Models;
using OblaRo.ViewModels.Designations;
using OblaRo.Settings;

namespace OblaRo.Transcripts;

/// <summary>
/// A job doing the forced alignment / script syncing
/// </summary>
public class TranscriptSyncJob : ITranscriptSyncJob
{
	/// <summary>
	/// The file that was processed (thread safe)
	/// </summary>
	private IWork Work { get; }

	/// <summary>
	/// The time when the job was created
	/// </summary>
	public DateTime CreatedOn { get; }

	/// <summary>
	/// The associated deposition for this job
	/// </summary>
	public Deposition Deposition { get; }

	/// <summary>
	/// The lines being synced
	/// </summary>
	public IReadOnlyList<ITranscriptLineViewModel> SyncLines { get; }

	/// <summary>
	/// All the lines (including non-synced in the segments)
	/// </summary>
	public IReadOnlyList<ITranscriptLineViewModel> AllLines { get; }

	/// <summary>
	/// All the segments returned from the video service
	/// </summary>
	public IReadOnlyList<ITranscriptSegmentViewModel> AllSegments { get; }

	/// <summary>
	/// The settings used for the syncing
	/// </summary>
	public IForcedAlignerSettings Settings { get; }

	/// <summary>
	/// The job itself
	/// </summary>
	public Task Task => Work.Task;

	/// <summary>
	/// The status of the job
	/// </summary>
	public IExecutionStatus Status => Work;

	/// <inheritdoc />
	public TranscriptSyncJob(Deposition deposition, IReadOnlyList<ITranscriptLineViewModel> syncLines, IReadOnlyList<ITranscriptLineViewModel> allLines,
		IReadOnlyList<ITranscriptSegmentViewModel> allSegments, IForcedAlignerSettings settings, IWork work)
	{
		Deposition = deposition;
		SyncLines = syncLines;
		AllLines = allLines;
		AllSegments = allSegments;
		Settings = settings;
		Work = work;
		// Local time, not UTC; compare with other local times only.
		CreatedOn = DateTime.Now;
	}

	/// <summary>
	/// Start the job
	/// </summary>
	public Task Start() => Work.Run();

	/// <summary>
	/// Try and cancel the job if not finished
	/// </summary>
	public async Task Stop()
	{
		// Stop waits for the job to finish, not just for the request to cancel, so the caller
		// knows the work is over once this returns.
		try
		{
			Work.TryCancel();
			// A job cancelled mid-run ends with OperationCanceledException, which is swallowed
			// below; any other failure is rethrown to the caller.
			await Task;
		}
		catch (OperationCanceledException) { }
	}
}
