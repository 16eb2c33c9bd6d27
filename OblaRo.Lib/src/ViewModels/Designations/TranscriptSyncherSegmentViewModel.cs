using OblaRo.Extensions;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Threading;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace OblaRo.ViewModels.Designations
{
    /// <summary>
    /// Copies a deposition segment's media into the case folder and reads its duration, exposing
    /// the outcome as a single task.
    /// </summary>
    [ServiceRegistration(ServiceInstanceScope.InstancePerDependency, new Type[] { typeof(ITranscriptSyncherSegmentViewModel) })]
    public class TranscriptSyncherSegmentViewModel : ItemViewModel<DepositionSegment>, ITranscriptSyncherSegmentViewModel
    {
        // One completion source per instance, so once completed or failed, later PrepareSegment
        // calls return the same finished task.
        private readonly TaskCompletionSource _prepareTcs;
        private Task _prepareTask;
        private PageLineRange _pageLineRange;
        private bool _isInMediaFolder;
        private bool _isDurationSet;
        private string _copyFromPath;
        private float _prepareProgress;
        private string _error;
        private string _status;

        public TranscriptSyncherSegmentViewModel(DepositionSegment segment, ICaseContext caseContext,
            IMediaContext mediaContext, IViewModelContext viewModelContext)
            : base(viewModelContext)
        {
            _prepareTcs = new TaskCompletionSource();
            CaseContext = caseContext;
            MediaContext = mediaContext;
            Item = segment;
        }

        /// <summary>
        /// Begins preparing the segment for loading by copying local media into the case folder
        /// and gathering info such as duration. The Promise will not complete until the task is
        /// completed, allowing it to be waited upon until it all of the segment files are in order.
        /// </summary>
        public Task PrepareSegment(CancellationToken token = default)
        {
            // The prepare info is already gathered
            if(IsInMediaFolder && IsDurationSet)
            {
                // Already prepared, so the promise completes without starting work.
                _prepareTcs.TrySetResult();
            }
            else if (token.IsCancellationRequested)
            {
                _prepareTcs.TrySetCanceled();
            }
            else
            {
                // The lock keeps concurrent calls from starting a second copy; later callers share
                // the first task.
                using (TimedLocker.Lock(SyncLock))
                {
                    if (_prepareTask is null)
                        _prepareTask = PrepareSegmentInternal(token);
                }
            }

            return PreparePromise;
        }

        protected override void OnItemChanged()
        {
            base.OnItemChanged();
            var item = Item;

            if (item is null)
                return;

            // Item.Limit is dereferenced without a check, so a segment must have a limit.
            PageLineRange = item.Limit.PageLineRange;
            IsInMediaFolder = item.TryFindExistingMediaPath(out _);
            // Duration comes from Info, which is only set by preparation, so this is false until a
            // probe has run on this instance.
            IsDurationSet = Duration > TimeSpan.Zero;
            Status = IsInMediaFolder && IsDurationSet ? item.Duration.ToString(@"hh\:mm\:ss") : "Waiting...";
        }

        private Task PrepareSegmentInternal(CancellationToken token)
        {
            return Task.Run(async () => 
            {
                var status = new ExecutionStatus(true, ExecutionHint.None, token);
                
                try
                {
                    status.Progress += Status_Progress;

                    if (!IsInMediaFolder)
                    {
                        var sourcePath = CopyFromPath;

                        // The copy source must exist as a file; otherwise the promise faults with
                        // FileNotFoundException.
                        if (!OblaRoContext.FileManager.IsFile(sourcePath))
                            throw new FileNotFoundException();

                        var destPath = Item.GetAbsoluteFilePath();
                        // A free file name is chosen so an existing file at the destination is not
                        // overwritten.
                        destPath = OblaRoContext.FileManager.GetFirstAvailableFilePath(destPath);
                        Status = "Copying";
                        
                        // The copy reports into 90% of the progress range.
                        await OblaRoContext.FileManager.CopyFile(sourcePath,
                            destPath, status.ToRange(0.9f));
                        IsInMediaFolder = true;
                    }

                    if (!IsDurationSet)
                    {
                        if (!Item.TryFindExistingMediaPath(out var sourcePath))
                            throw new FileNotFoundException();

                        Info = MediaContext.AudiovisualProbe.GetMediaInfo(sourcePath);
                        // The segment is reset to cover the whole media file, from zero to its
                        // probed duration.
                        Item.Limit.StartTime = TimeSpan.Zero;
                        Item.Limit.StopTime = Duration;
                        Status = Duration.ToString(@"hh\:mm\:ss");
                        IsDurationSet = true;
                    }
                    
                    _prepareTcs.TrySetResult();
                }
                catch (Exception ex)
                {
                    // Failures are shown in Status and passed to the promise rather than thrown to
                    // the caller.
                    Error = ex.Message;
                    Status = Error;
                    _prepareTcs.TrySetException(ex);
                }
                finally
                {
                    // Unsubscribing in finally keeps the status from holding this view model after
                    // the work ends.
                    status.Progress -= Status_Progress;
                }
            });
        }

        private void Status_Progress(object sender, EventArgs e)
        {
            if(sender is ExecutionStatus st)
            {
                PrepareProgress = st.PercentComplete;
                Status = $"Copying ({st.PercentComplete * 100:N0}%)";
            }
        }

        protected ICaseContext CaseContext { get; }
        protected IMediaContext MediaContext { get; }

        /// <summary>
        /// Gets a Promise that returns when the Segment media is copied in
        /// and the duration is calculated. Awaiting is equivalent to awaiting
        /// the Task returned by <see cref="PrepareSegment(CancellationToken)"/>
        /// </summary>
        public Task PreparePromise { get => _prepareTcs.Task; }
        public bool HasError => !string.IsNullOrEmpty(Error);

        public string Status
        {
            get => _status;
            private set => Notifier.SetProperty(ref _status, value);
        }

        public string Error
        {
            get => _error;
            private set
            {
                // HasError is raised alongside Error because it derives from it.
                if (!Notifier.SetProperty(ref _error, value, out _, true))
                    return;

                OnPropertyChanged(nameof(HasError));
                OnPropertyChanged();
            }
        }

        public bool IsInMediaFolder
        {
            get => _isInMediaFolder;
            private set => Notifier.SetProperty(ref _isInMediaFolder, value);
        }

        public bool IsDurationSet
        {
            get => _isDurationSet;
            private set => Notifier.SetProperty(ref _isDurationSet, value);
        }

        public string CopyFromPath
        {
            get => _copyFromPath;
            set => Notifier.SetProperty(ref _copyFromPath, value);
        }

        public float PrepareProgress
        {
            get => _prepareProgress;
            private set => Notifier.SetProperty(ref _prepareProgress, value);
        }

        public PageLineRange PageLineRange
        {
            get => _pageLineRange;
            set => Notifier.SetProperty(ref _pageLineRange, value);
        }

        // Information about the Media file related to this segment.
        public IAudiovisualInfo Info { get; private set; }

        // Duration is delegated to the Info because the segment copy can be interupted.
        // If it is, the media duration is still needed to populate rows in the grid but
        // the next time a Syncher Window is opened this segment must be copied and the
        // duration completed. We don't want to lose progress and then redo this process
        // so we store the duration the instant we have it, but store it in the segment
        // To support consistent reporting once all copying is complete.
        public TimeSpan Duration => Info?.Duration ?? TimeSpan.Zero;
    }
}
