/*
 * Prepares one deposition segment's media for playback. When needed, it copies the file into the
 * media folder, probes its duration and resets the segment's limits to the whole media.
 * OnItemChanged sets the initial folder, duration and status flags from the bound segment.
 * PrepareSegment starts the background work at most once and returns PreparePromise, a single task
 * that ends in success, failure or cancellation. While the copy runs, its progress is passed on to
 * PrepareProgress and Status.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Threading;

namespace OblaRo.ViewModels.Designations
{
    [ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(ITranscriptSegmentViewModel))]
    public class TranscriptSegmentViewModel : ItemViewModel<DepositionSegment>, ITranscriptSegmentViewModel
    {
        #region Private Members

        /// <summary>
        /// This completes only once, and every caller gets its task, so the first success, failure
        /// or cancellation is what every later PrepareSegment call returns.
        /// </summary>
        private readonly TaskCompletionSource _prepareTcs;

        /// <summary>
        /// Non-null once a worker has started; it is checked under SyncLock so that concurrent
        /// calls start only one worker.
        /// </summary>
        private Task _prepareTask;
        private TranscriptSegmentSyncInfo _syncInfo;
        private PageLineRange _pageLineRange;
        private bool _isInMediaFolder;
        private bool _isDurationSet;
        private string? _copyFromPath;
        private float _prepareProgress;
        private string? _error;
        private string? _status;
        private bool _isMissing;

        #endregion

        #region Construction

        public TranscriptSegmentViewModel(DepositionSegment segment, IMediaContext mediaContext,
            IViewModelContext viewModelContext) : base(viewModelContext)
        {
            this._prepareTcs = new TaskCompletionSource();
            this._syncInfo = new TranscriptSegmentSyncInfo(TimeRange.Empty);
            this.MediaContext = mediaContext;

            this.Item = segment;
        }

        #endregion

        #region Methods

        /// <summary>
        /// When the media is already in the folder and its duration is known, the promise completes
        /// at once. A token that is already cancelled cancels the promise without starting any
        /// work.
        /// </summary>
        public Task PrepareSegment(CancellationToken token = default)
        {
            if (this.IsInMediaFolder && this.IsDurationSet)
            {
                this._prepareTcs.TrySetResult();
            }
            else if (token.IsCancellationRequested)
            {
                this._prepareTcs.TrySetCanceled(token);
            }
            else
            {
                using var locker = TimedLocker.Lock(this.SyncLock);

                // check if media is already prepared
                if (this._prepareTask == null)
                {
                    this._prepareTask = this.PrepareSegmentInternal(token);
                }
            }

            return this.PreparePromise;
        }

        #endregion

        #region Private Members

        protected IMediaContext MediaContext { get; }

        /// <summary>
        /// PercentComplete is a fraction shown as a percentage: 0.456 gives PrepareProgress 0.456
        /// and "Copying (46%)".
        /// </summary>
        private void Status_Progress(object sender, EventArgs e)
        {
            if (sender is ExecutionStatus status)
            {
                this.PrepareProgress = status.PercentComplete;
                this.Status = $"Copying ({status.PercentComplete * 100.0f:N0}%)";
            }
        }

        #endregion

        #region Properties

        public Task PreparePromise => this._prepareTcs.Task;

        public bool HasError => !string.IsNullOrEmpty(this.Error);

        public string? Status
        {
            get => this._status;
            private set => this.Notifier.SetProperty(ref this._status, value);
        }

        public string? Error
        {
            get => this._error;
            private set
            {
                if (this.Notifier.SetProperty(ref this._error, value))
                {
                    this.OnPropertyChanged(nameof(this.HasError));
                }
            }
        }

        public bool IsInMediaFolder
        {
            get => this._isInMediaFolder;
            private set => this.Notifier.SetProperty(ref this._isInMediaFolder, value);
        }

        public bool IsDurationSet
        {
            get => this._isDurationSet;
            private set => this.Notifier.SetProperty(ref this._isDurationSet, value);
        }

        /// <summary>
        /// Needs both a probed duration and the media info's own validity flag; with no Info it is
        /// false.
        /// </summary>
        public bool IsDurationValid => this.IsDurationSet && (this.Info?.IsDurationValid ?? false);

        public bool IsMissing
        {
            get => this._isMissing;
            private set => this.Notifier.SetProperty(ref this._isMissing, value);
        }

        public string? CopyFromPath
        {
            get => this._copyFromPath;
            set => this.Notifier.SetProperty(ref this._copyFromPath, value);
        }

        public float PrepareProgress
        {
            get => this._prepareProgress;
            private set => this.Notifier.SetProperty(ref this._prepareProgress, value);
        }

        public PageLineRange PageLineRange
        {
            get => this._pageLineRange;
            set => this.Notifier.SetProperty(ref this._pageLineRange, value);
        }

        public IAudiovisualInfo? Info { get; private set; }

        public TimeSpan Duration => this.Info?.Duration ?? TimeSpan.Zero;

        public TranscriptSegmentSyncInfo SyncInfo
        {
            get => this._syncInfo;
            set => this.Notifier.SetProperty(ref this._syncInfo, value);
        }

        #endregion

        #region Data Protected Members

        protected override void OnItemChanged()
        {
            base.OnItemChanged();

            var item = this.Item;

            if (item == null)
                return;

            this.PageLineRange = item.Limit.PageLineRange;

            this.IsInMediaFolder = item.TryFindExistingMediaPath(out _);
            // Duration reads Info, which only the prepare worker assigns, so this stays false
            // until a preparation has probed the media.
            this.IsDurationSet = this.Duration > TimeSpan.Zero;
            // Ready segments show the model's duration, such as "01:02:03"; others show
            // "Waiting..." until preparation updates Status.
            this.Status = this.IsInMediaFolder && this.IsDurationSet ? item.Duration.ToString(@"hh\:mm\:ss") : "Waiting...";

            this.SyncInfo = new TranscriptSegmentSyncInfo(item.Limit.TimeRange);
        }

        #endregion

        #region Copy Private Members

        private Task PrepareSegmentInternal(CancellationToken token)
        {
            // The token is not passed to Task.Run, so the body always runs and the promise is
            // always completed; cancellation is observed through the execution status.
            return Task.Run(async () =>
            {
                var status = new ExecutionStatus(true, ExecutionHint.None, token);

                try
                {
                    var mediaPath = this.CopyFromPath;

                    status.Progress += this.Status_Progress;

                    // check if we need to copy the media
                    if (!this.IsInMediaFolder && OblaRoContext.FileManager.IsFile(mediaPath))
                    {
                        // The destination is the first available path the file manager derives
                        // from the segment's own file path.
                        var destPath = this.Item.GetAbsoluteFilePath();
                        destPath = OblaRoContext.FileManager.GetFirstAvailableFilePath(destPath);
                        this.Status = "Copying";
                        await OblaRoContext.FileManager.CopyFile(mediaPath, destPath, status.ToRange(0.9f));
                        mediaPath = destPath;
                        this.IsInMediaFolder = true;
                    }

                    // mediaPath is replaced by the path the segment itself resolves, so a copy
                    // made above is probed only if the segment finds it.
                    if (!this.IsDurationSet)
                    {
                        if (!this.Item.TryFindExistingMediaPath(out mediaPath))
                        {
                            // Even when the media cannot be found, the limits are reset to start
                            // at zero before the failure reaches the catch block.
                            this.IsMissing = true;
                            this.Info = AudiovisualInfo.Unknown;
                            this.Item.Limit.StartTime = TimeSpan.Zero;
                            this.Item.Limit.StopTime = this.Duration;
                            throw new FileNotFoundException();
                        }
                        
                        this.Info = this.MediaContext.AudiovisualProbe.GetMediaInfo(mediaPath);

                        // The segment's limits are reset to span the whole media, from zero to the
                        // probed duration.
                        this.Item.Limit.StartTime = TimeSpan.Zero;
                        this.Item.Limit.StopTime = this.Duration;

                        this.Status = this.Duration.ToString(@"hh\:mm\:ss");
                        this.IsDurationSet = true;
                    }

                    this._prepareTcs.TrySetResult();
                }
                catch (Exception ex)
                {
                    // Failures, including the missing-file case, appear in Error and Status and
                    // fault the promise rather than escaping the task.
                    this.Error = ex.Message;
                    this.Status = this.Error;
                    this._prepareTcs.TrySetException(ex);
                }
                finally
                {
                    // Unsubscribed on every path, so the status object stops driving this view
                    // model's properties once the work ends.
                    status.Progress -= this.Status_Progress;
                }
            }, CancellationToken.None);
        }

        #endregion
    }
}
