/*
 * Describes a deposition segment item used in transcript syncing, with cancellable asynchronous
 * preparation, media location flags, duration, page-line range and audiovisual details.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using OblaRo.Media;
using OblaRo.Models;

namespace OblaRo.ViewModels.Designations {

    public interface ITranscriptSyncherSegmentViewModel : IItemViewModel<DepositionSegment>
    {
        /// <summary>
        /// The default token is a new CancellationToken, which can never be cancelled.
        /// </summary>
        Task    PrepareSegment      (CancellationToken token = new ());

        bool        IsInMediaFolder {  get; }
        bool        IsDurationSet   {  get; }

        string?     CopyFromPath    {  get; set; }

        PageLineRange   PageLineRange   {  get; set; }

        IAudiovisualInfo?   Info    {  get; }

        TimeSpan    Duration        {  get; }
    }
}
