using OblaRo.Models;
using OblaRo.Spatial;
using OblaRo.Threading;
using OblaRo.Drawing;
using OblaRo.Extensions;
using System;
using System.Threading.Tasks;
using Size = OblaRo.Spatial.Size;
using System.Diagnostics;

namespace OblaRo.Media
{
    /// <summary>
    /// Base for reference-counted media: opening on the first reference and closing on the last,
    /// while tracking status, error text, pixel resolution and point size.
    /// </summary>
    public abstract class MediaBase<TMediaFile, TMediaParams, TInfo, TInfoImpl> :
        ReferenceCounterAsync,
        IMedia<TMediaParams, TInfo>
        where TMediaFile : class, IMediaFile
        where TMediaParams : IMediaParameters
        where TInfo : IMediaInfo
        where TInfoImpl : MediaInfo<TInfoImpl>, TInfo, new()
    {
        private SizeI _resolution;
        private Size _size;
        private int? _desiredVerticalResolution = null;
        private MediaStatus _status = MediaStatus.NotLoaded;

        protected MediaBase(TMediaParams parameters, IMediaContext mediaContext)
        {
            Guard.IsNotNull(parameters, nameof(parameters));
            Guard.IsNotNull(mediaContext, nameof(mediaContext));
            
            Parameters = parameters;
            InfoInternal = new TInfoImpl();
            MediaContext = mediaContext;
        }

        public virtual bool Enhance(int desiredVerticalResolution, CancellationToken token = default)
        {
            return false;
        }

        public event EventHandler<ValueChangeEventArgs<MediaStatus>>? StatusChanged;
        public event EventHandler? Changing;
        public event EventHandler? Changed;
        public IMediaContext MediaContext { get; }
        protected TInfoImpl InfoInternal { get; }
        public TMediaParams Parameters { get; }
        IMediaParameters IMedia.Parameters => Parameters;

        /// <summary>
        /// Gets the status of the media.
        /// </summary>
        public MediaStatus Status
        {
            get => _status;
            private set
            {
                // Only a real change raises StatusChanged and the property notification; setting
                // the same status again is silent.
                if (!Notifier.SetProperty(ref _status, value, out var oldValue))
                    return;
                
                Notifier.RaiseEvent(StatusChanged, new ValueChangeEventArgs<MediaStatus>(oldValue, value));
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Gets the resolution in pixels of the loaded media.
        /// </summary>
        public SizeI Resolution
        {
            get => _resolution;
            protected set
            {
                // Size is recomputed only when the resolution actually changes, and an empty
                // resolution gives an empty Size rather than a size from an empty aspect.
                if (!Notifier.SetProperty(ref _resolution, value, out _))
                    return;
                
                Size = value.IsEmpty ?
                    default(Size) :
                    MediaContext.GetMediaSizeInPoints(value.Aspect);
                
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Gets the resolution in points of the loaded media.
        /// </summary>
        public Size Size
        {
            get => _size;
            private set => Notifier.SetProperty(ref _size, value);
        }

        /// <summary>
        /// Gets the desired vertical resolution in pixels to which the media
        /// should be enhanced or decimated.
        /// </summary>
        public int DesiredVerticalResolution
        {
            // Without an override set by a subclass, this falls back to the parameters' value;
            // Close restores that fallback value.
            get => _desiredVerticalResolution ?? Parameters.DesiredVerticalResolution;
            protected set => _desiredVerticalResolution = value;
        }
        
        /// <summary>
        /// Gets a bool value indicating whether the media status is a failed status.
        /// </summary>
        public bool IsFailed => Status.IsAllFailed();
        
        /// <summary>
        /// Gets a bool value indicating whether the media status is a loaded status.
        /// </summary>
        public bool IsLoaded => Status.IsAllLoaded();
        
        /// <summary>
        /// Gets a bool value indicating whether the media could not be found.
        /// </summary>
        public bool IsMissing => !Parameters.Source.Exists;
        
        TInfo IMedia<TMediaParams, TInfo>.Info => InfoInternal;
        protected abstract Task OpenInternal(IExecutionStatus status);
        protected abstract Task CloseInternal();

        public string? Error { get; private set; }

        protected async Task Open(IExecutionStatus status)
        {
            // Cancellation is checked before a load token is taken, so a cancelled request does no
            // file check.
            status.ThrowIfCancellationRequested();

            var token = MediaContext.MediaLoadOp.CreateToken(false);
            try
            {
                // A missing source is a normal outcome: status becomes Missing with an error
                // message and nothing is thrown.
                if (IsMissing)
                {
                    using (BeginNotifySuspensionScopeLocked(false))
                    {
                        Error = "Media could not be found.";
                        Status = MediaStatus.Missing;
                    }

                    return;
                }

                await token.Run(async s =>
                {
                    var sw = Stopwatch.StartNew();
                    // Combines the work operation's status with the caller's token so that either
                    // one can cancel the open.
                    s = new ExecutionStatus(s, status.CancellationToken);
                    
                    try
                    {
                        await OpenInternal(s);
                        InfoInternal.LoadTime = sw.Elapsed;

                        // A cancellation arriving after OpenInternal finished still wins, so the
                        // status never becomes Loaded for a cancelled request.
                        s.ThrowIfCancellationRequested();
                        using (BeginNotifySuspensionScopeLocked(false))
                        {
                            Error = null;
                            Status = MediaStatus.Loaded;
                        }

                        // Changing is awaited before Changed is raised; Changed runs in the
                        // background and its faults are only logged.
                        await Notifier.RaiseEvent(Changing, true);
                        Notifier.RaiseEvent(Changed, false).HandleFaulted(LogAspect.Tasks_BackgroundOperation);
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation is rethrown so it is not recorded as a load error below.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // Any other failure is kept as Error status with its message instead of
                        // being thrown, so callers check IsFailed rather than catching.
                        Error = ex.Message;
                        Status = MediaStatus.Error;
                        Log.Info($"Media failed ({this}): {ex.Message}", LogAspect.Media_Lifecycle);
                    }
                    finally
                    {
                        sw.Stop();
                    }
                });
            }
            finally
            {
                token?.Dispose();
            }
        }
        
        protected async Task Close()
        {
            // State is reset only after CloseInternal returns; if it throws, the status stays as
            // it was.
            await CloseInternal();
            
            // Notifications are suspended so that listeners see one combined change instead of
            // four separate ones.
            using (BeginNotifySuspensionScopeLocked(false))
            {
                Error = null;
                DesiredVerticalResolution = Parameters.DesiredVerticalResolution;
                Resolution = new SizeI();
                Status = MediaStatus.NotLoaded;
            }
        }
        
        protected sealed override async Task OnFirstReferenceAdded(IExecutionStatus status)
        {
            // Call the parent's implementation to indicate that this instance
            // is now in use
            await base.OnFirstReferenceAdded(status);
            
            // Create a timeout task based on the load timeout value
            var timeout = MediaContext.LoadTimeout;
            // The delay shares the caller's token, so a cancellation ends the wait without being
            // taken for a timeout.
            var timeoutTask = Task.Delay(timeout, status.CancellationToken);
            var openTask = Open(status);
            
            // Wait for either the actual load or for the timeout task to
            // resolve
            await Task.WhenAny(openTask, timeoutTask);

            // If the open task is still active and the timeout task completed
            // successfully and wasn't just canceled, we timed out
            if (openTask.IsActive() && timeoutTask.IsCompleted && !timeoutTask.IsCanceled)
            {
                // The open task keeps running after the timeout; only the caller is released.
                throw new TimeoutException();
            }

            // The token may have been canceled while waiting, so validate it
            // again
            status.ThrowIfCancellationRequested();

            // Return the original open task so it may throw the original
            // exception if necessary
            await openTask;
        }
        
        protected sealed override async Task OnLastReferenceRemoved()
        {
            await base.OnLastReferenceRemoved();
            // The base class runs first and the media is then closed, resetting the status to
            // NotLoaded.
            await Close();
        }
    }
}
