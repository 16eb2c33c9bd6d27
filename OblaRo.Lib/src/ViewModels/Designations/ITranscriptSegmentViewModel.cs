/*
 * Contract for a deposition segment's view model. It exposes media info, duration and its
 * validity, page and line range, sync info and a copy-from path, plus an async preparation step.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using OblaRo.Media;
using OblaRo.Models;

namespace OblaRo.ViewModels.Designations
{
    public interface ITranscriptSegmentViewModel:
        IItemViewModel<DepositionSegment>, ISelectable, ICanUndo
    {
        /// <summary>
        /// Cancellable, and the token defaults to none, so callers need not pass one.
        /// </summary>
        Task PrepareSegment(CancellationToken token = default);
        bool IsInMediaFolder { get; }
        bool IsDurationSet { get; }
        string CopyFromPath { get; set; }
        PageLineRange PageLineRange { get; set; }
        IAudiovisualInfo Info { get; }
        TimeSpan Duration { get; }
        bool IsDurationValid { get; }
        TranscriptSegmentSyncInfo SyncInfo { get; set; }
    }
}
