/*
 * Describes one sync run for a deposition: when it was created, its line and segment view models,
 * aligner settings, the running Task and its status, and a task-returning Stop.
 */
using OblaRo.Models;
using OblaRo.ViewModels.Designations;
using OblaRo.Settings;
using OblaRo.Threading;

namespace OblaRo.Transcripts;

public interface ITranscriptSyncJob
{
    Task Stop();

    DateTime CreatedOn { get; }
    Deposition Deposition { get; }
    IReadOnlyList<ITranscriptLineViewModel> SyncLines { get; }
    IReadOnlyList<ITranscriptLineViewModel> AllLines { get; }
    IReadOnlyList<ITranscriptSegmentViewModel> AllSegments { get; }
    IForcedAlignerSettings Settings { get; }
    Task Task { get; }
    IExecutionStatus Status { get; }
}
