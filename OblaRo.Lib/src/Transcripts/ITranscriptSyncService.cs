/*
 * Queues sync jobs for depositions and exposes the queue, the current job and whether syncing is
 * under way. The async AddToSyncQueue takes only a deposition and settings, while the synchronous
 * one takes the sync lines, all lines and segments directly. RemoveFromSyncQueue reports its
 * outcome as a bool.
 */
using OblaRo.Models;
using OblaRo.Settings;
using OblaRo.ViewModels.Designations;

namespace OblaRo.Transcripts;

public interface ITranscriptSyncService
{
    Task<ITranscriptSyncJob> AddToSyncQueue(Deposition deposition, IForcedAlignerSettings settings);
    ITranscriptSyncJob AddToSyncQueue(Deposition deposition, IReadOnlyList<ITranscriptLineViewModel> syncLines, IReadOnlyList<ITranscriptLineViewModel> allLines, IReadOnlyList<ITranscriptSegmentViewModel> allSegments, IForcedAlignerSettings settings);
    bool RemoveFromSyncQueue(ITranscriptSyncJob job);

    IReadOnlyList<ITranscriptSyncJob> Queue { get; }
    ITranscriptSyncJob Current { get; }

    bool IsSyncing { get; }
}
