/*
 * Drives the ProSync panel for the deposition selected in the syncher model. It decides whether
 * automatic sync is activated for that deposition and shows the store when it is not. It also
 * starts, queues, attaches to, dequeues and stops sync jobs in the transcript sync service.
 * Refresh is the central step, run when the selected deposition changes, when the store raises
 * ProSyncActivated, and after a dequeue. Status is the shared state: the IsProSync* flags and
 * store visibility are derived from it, and CanSync is recomputed when it becomes Activated.
 * CurrentJob and ExecutionStatus track the job on display and are reset together by
 * ClearCurrentJob.
 */
using OblaRo.Collections;
using OblaRo.Dto;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Threading;
using OblaRo.Transcripts;
using TranscriptionSource = OblaRo.Transcripts.TranscriptionSource;

namespace OblaRo.ViewModels.Designations;

[ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(IAutoSyncViewModel))]
public class AutoSyncViewModel : ViewModelBase, IAutoSyncViewModel
{
    #region Fields

    /// <summary>
    /// Cleared on the first OnViewAppeared, so the panel auto-expands only once per instance.
    /// </summary>
    private bool _isFirstShown = true;
    private readonly IFeatureActivationService _featureActivationService;
    private Deposition _selectedDeposition;
    private IExecutionStatus _executionStatus;
    private bool _syncSelectedLinesOnly;
    private AutoSyncStatus _status;
    private bool _isExpanded;
    private bool _isAdvancedOptionsVisible;
    private bool _resyncSynchedLines;
    private bool _hasValidSegments;
    /// <summary>
    /// Null means no override, so store visibility follows Status; true forces the store open and
    /// false forces it closed.
    /// </summary>
    private bool? _isProSyncStoreVisibleOverride;
    private bool _canSync;
    /// <summary>
    /// Remembers the deposition that last got the invalid-purchase warning, so Refresh shows that
    /// dialog at most once per deposition in a row.
    /// </summary>
    private Deposition _lastDeactivationWarning;

    #endregion

    #region Constructors

    /// <inheritdoc />
    public AutoSyncViewModel(ICaseContext caseContext, Func<ICaseContext, IAutoSyncViewModel, IAutoSyncStoreViewModel> storeModel, ITranscriptSyncherViewModel syncher, ITranscriptSyncService syncService, IAutoSyncSettingsViewModel settingsModel, ITranscriptToolkit transcriptToolkit, IMediaContext mediaContext, IFeatureActivationService featureActivationService, IViewModelContext viewModelContext) : base(viewModelContext)
    {
        DisplayName = "ProSync";
        _featureActivationService = featureActivationService;
        // The factory receives this instance, so the store model can call back into it; its
        // activation event re-runs Refresh so Status leaves ReadyForActivation after a purchase.
        StoreModel = storeModel(caseContext, this);
        StoreModel.ProSyncActivated += StoreModel_ProSyncActivated;
        SettingsModel = settingsModel;
        SyncherModel = syncher;
        CaseContext = caseContext;
        SyncService = syncService;
        MediaContext = mediaContext;
        TranscriptToolkit = transcriptToolkit;
    }

    #endregion

    #region Methods

    public void ShowBeginSync()
    {
        CanSync = true;
    }

    public async Task ManageProSyncCredits()
    {
        // Forces the store open regardless of Status; the override holds until the next Refresh
        // that reaches its activation check resets it to null.
        StoreModel.IsAddToWalletVisible = true;
        IsProSyncStoreVisibleOverride = true;
        IsExpanded = true;
        await StoreModel.RefreshWalletBalance();
    }

    public void SetCollapsed()
    {
        IsExpanded = false;
    }

    public async Task Refresh()
    {
        // A changed deposition is only assigned here; the SelectedDeposition setter then starts
        // another Refresh, which finds them equal and runs the activation check below.
        var depo = SyncherModel?.SelectedDeposition;
        if (depo != this.SelectedDeposition)
        {
            SelectedDeposition = depo;
        }
        else
        {
            // Determine if we can enable ProSync for the deposition.
            var segmentDuration = this.GetSegmentDuration();
            // A zero total counts as invalid, including no segments at all, so activation is never
            // queried and Status falls through to ReadyForActivation.
            var hasValidSegments = segmentDuration > TimeSpan.Zero;
            this.HasValidSegments = hasValidSegments;
            IsProSyncStoreVisibleOverride = null;
            if (hasValidSegments)
            {
                var result = await _featureActivationService.IsProSyncActivated(depo, segmentDuration);
                // These three errors mean an earlier purchase no longer matches the transcript and
                // media; other errors and a valid result skip the warning.
                if (result.Error.EqualsAny(
                        FeatureActivationValidationError.TokenInvalid,
                        FeatureActivationValidationError.SubjectMismatch,
                        FeatureActivationValidationError.ClaimMismatch))
                {
                    var showWarning = false;
                    // Checked again under SyncLock so two overlapping refreshes for the same
                    // deposition cannot both decide to show the dialog.
                    if (_lastDeactivationWarning != depo)
                    {
                        using var locker = TimedLocker.Lock(SyncLock);
                        if (_lastDeactivationWarning != depo)
                        {
                            showWarning = true;
                            _lastDeactivationWarning = depo;
                        }
                    }

                    if (showWarning)
                    {
                        var warning =
                            "The ProSync purchase for this transcript is no longer valid. This can happen if the " +
                            "media is missing, or if the length of the transcript or media files has changed " +
                            "significantly." +
                            Str.Nl2 +
                            "To continue using ProSync, restore the transcript and media to those used when ProSync " +
                            "was originally enabled for this transcript. Otherwise, you may purchase ProSync again to " +
                            "re-enable sync for this transcript." +
                            Str.Nl2 +
                            "Please contact support if you have any questions.";
                        await NavigationService.ShowWarningDialog(warning, "ProSync");
                    }
                }

                if (result.IsValid)
                {
                    Status = AutoSyncStatus.Activated;
                    // If a job for this deposition is already queued or running, the panel
                    // attaches to it without awaiting, so Refresh returns while the job runs.
                    if (this.TryGetSelectedDepositionAlignmentJob(out var job, out var isRunning))
                    {
                        var status = isRunning ? AutoSyncStatus.Syncing : AutoSyncStatus.Queued;
                        this.ShowCurrentSync(job, status).HandleFaulted(LogAspect.Tasks_BackgroundOperation);
                    }

                    // Returning here skips the store refresh, which only matters while the
                    // deposition still needs activation.
                    return;
                }
            }

            Status = AutoSyncStatus.ReadyForActivation;

            await StoreModel.Refresh();
        }
    }

    public void SetExpanded()
    {
        IsExpanded = true;
    }

    public void HideAdvancedSettings() => IsAdvancedOptionsVisible = false;

    public Task StartSyncSelected()
    {
        // Setting the flag before StartSync matters: StartSync reads it to choose between the
        // selected lines and all lines.
        SyncSelectedLinesOnly = true;
        return StartSync();
    }

    public Task StartSyncAll()
    {
        SyncSelectedLinesOnly = false;
        return StartSync();
    }

    public Task QueueSync()
    {
        return StartSync();
    }

    public async Task DequeueSync()
    {
        var job = CurrentJob;
        if (job == null) return;
        // Only a job the service actually removed from its queue triggers the message and a
        // Refresh; a running or unknown job leaves everything as is.
        if (SyncService.RemoveFromSyncQueue(job))
        {
            ViewModelContext.AppMessenger.Notify("Removed '" + job.Deposition.Id + "' from sync queue.");
            await Refresh();
        }
    }

    public async Task StartSync()
    {
        var depo = this.SelectedDeposition;
        // Returns silently with no dialog when nothing is selected, the deposition has no
        // transcript lines, there are no line or segment view models, or there is no transcript.
        if (depo == null) return;
        if (!depo.TryGetTranscriptLines(out var allLines)) return;

        var syncher = this.SyncherModel;
        var allViewModels = syncher.TranscriptLines ?? ReadOnlyArray<ITranscriptLineViewModel>.Empty;
        var allSegments = syncher.Segments ?? ReadOnlyArray<ITranscriptSegmentViewModel>.Empty;
        var syncLines = allViewModels;
        var tx = depo.Transcript;
        var settings = this.SettingsModel.GetSettings();
        if (allViewModels.Count == 0 || allSegments.Count == 0 || tx is null) return;

        syncher.ShowInstructions = false;

        if (this.SyncSelectedLinesOnly)
        {
            // Selected lines are sorted by LineIndex, so their order of selection does not affect
            // the job.
            syncLines = SyncherModel.SelectedTranscriptLines
                .OrderBy(s => s.LineIndex)
                .ToReadOnly();
        }

        // Make sure all of the segments are accessible.
        foreach (var segment in allSegments)
        {
            // Stops at the first segment whose media file cannot be found, naming only that one
            // file; no job is queued.
            if (!segment.Item.TryFindExistingMediaPath(out _))
            {
                var message = "Media not found:" + Str.Nl2 + segment.Item.GetAbsoluteFilePath();
                await NavigationService.ShowWarningDialog(message, "Missing Media");
                return;
            }
        }

        // Edge Case: If the transcript line count is greater than number of words when synchronization takes place then it could result in incomplete transcripts.
        // Always write out a backup version of the transcript dto before synchronization.
        if (TranscriptToolkit.TryLoadTranscriptDto(depo, out var dto, true))
        {
            // Path.ChangeExtension replaces the transcript's last extension, so for example
            // case.ptx gets a backup named case.before-autosync.xml beside it, overwritten on each
            // run.
            var autosyncBackupPath = Path.ChangeExtension(depo.Transcript.GetAbsoluteFilePath(), ".before-autosync.xml");
            TranscriptToolkit.SaveTranscriptDto(autosyncBackupPath, dto);
        }

        // Save transcript to disk before syncing
        await syncher.SaveTranscript();

        // The transcript is saved first, so the source is built from the saved state; ClearSync is
        // awaited before the job is queued.
        var transcriptionSource = await TranscriptionSource.Create(depo, syncLines, allViewModels, allSegments, settings, MediaContext);
        await transcriptionSource.ClearSync();
        ITranscriptSyncJob job = null;
        try
        {
            job = this.SyncService.AddToSyncQueue(depo, syncLines, allViewModels, allSegments, settings);
            var isCurrentJob = this.SyncService.Current == job;
            // Syncing only when the service has already made this job current; otherwise it waits
            // in the queue and shows Queued.
            Status = isCurrentJob ? AutoSyncStatus.Syncing : AutoSyncStatus.Queued;
            CurrentJob = job;
            ExecutionStatus = job.Status;
            await job.Task;
            // Holds the final status on screen for one second before the finally block clears it.
            await Task.Delay(1000);
        }
        catch (OperationCanceledException)
        {
            // User cancelled
            try
            {
                // After a cancel the lines are reloaded from the case; a case that is no longer
                // available is ignored so the finally block still runs.
                await syncher.ReloadTranscriptLines();
            }
            catch (CaseNotAvailableException)
            {
            }
        }
        catch (Exception x)
        {
            Log.Handle(x, LogAspect.Transcript_Synching);
        }
        finally
        {
            // If AddToSyncQueue threw, job is null and the clear is unconditional.
            ClearCurrentJob(job);
        }
    }

    public async Task StopSync()
    {
        // Only a running job moves to Cancelling; a queued job is stopped without that
        // intermediate status.
        if (this.Status == AutoSyncStatus.Syncing)
        {
            this.Status = AutoSyncStatus.Cancelling;
        }

        var job = CurrentJob;
        if (job != null)
        {
            await job.Stop();
            ClearCurrentJob(job);
        }
    }

    /// <summary>
    /// With no argument it always clears; with a job it clears only while that job is still
    /// CurrentJob. Resetting Status to Activated also recomputes CanSync through OnStatusChanged.
    /// </summary>
    private void ClearCurrentJob(ITranscriptSyncJob ifEqualsThis = null)
    {
        if (ifEqualsThis == null || CurrentJob == ifEqualsThis)
        {
            // NOTE: Only do this if the CurrentJob isn't set or if the job being cleared the current job. This handles
            // the race condition where advancing to next job in the queue happens before the completed job returns and
            // STW never gets cleared properly. This mainly addresses a synchronization bug that occurs when multiple
            // sync jobs are queued.

            CurrentJob = null;
            Status = AutoSyncStatus.Activated;
            ExecutionStatus = null;
        }
    }

    protected override void OnViewAppeared()
    {
        base.OnViewAppeared();

        // Advanced settings are reset to defaults every time the view appears, so changes made
        // there last only while it stays shown.
        var defaultSettings = new ForcedAlignerSettings();
        defaultSettings.SetDefaults();
        SettingsModel.SetSettings(defaultSettings);

        if (_isFirstShown)
        {
            _isFirstShown = false;
            IsExpanded = true;
        }
    }

    protected override void OnViewDetached()
    {
        base.OnViewDetached();
    }

    /// <summary>
    /// Sums every segment's Duration, for example 10 and 5 minutes give 15 minutes; a missing
    /// syncher or segment list yields TimeSpan.Zero.
    /// </summary>
    TimeSpan GetSegmentDuration() => SyncherModel?.Segments?.Select(s => s.Duration).DefaultIfEmpty().Sum() ?? default;

    private void OnSelectedDepositionChanged()
    {
        Refresh().HandleFaulted(LogAspect.Tasks_BackgroundOperation);
    }

    private IMediaContext MediaContext { get; }

    public ITranscriptSyncService SyncService { get; }

    private ITranscriptSyncJob CurrentJob { get; set; }

    public ITranscriptToolkit TranscriptToolkit { get; }

    /// <summary>
    /// The queue is searched before the running job, so a queued match reports isRunning false.
    /// Matching uses IsEquivalent, not reference equality.
    /// </summary>
    bool TryGetSelectedDepositionAlignmentJob(out ITranscriptSyncJob job, out bool isRunning)
    {
        job = null;
        isRunning = false;

        var depo = SelectedDeposition;
        if (depo != null)
        {
            // Check for queued job.
            job = this.SyncService.Queue.FirstOrDefault(j => j.Deposition.IsEquivalent(depo));
            if (job != null)
            {
                isRunning = false;
                return true;
            }

            // Check for run job.
            job = this.SyncService.Current;
            if (job != null && job.Deposition.IsEquivalent(depo))
            {
                isRunning = true;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Attaches the panel to a job started elsewhere, mirroring the tail of StartSync; any failure,
    /// cancellation included, is only logged before the job is cleared.
    /// </summary>
    private async Task ShowCurrentSync(ITranscriptSyncJob job, AutoSyncStatus status)
    {
        SyncherModel.ShowInstructions = false;
        try
        {
            this.IsVisible = true;
            Status = status;
            CurrentJob = job;
            ExecutionStatus = job.Status;
            await job.Task;
        }
        catch (Exception x)
        {
            Log.Handle(x, LogAspect.Transcript_Synching);
        }
        finally
        {
            ClearCurrentJob(job);
        }
    }

    void StoreModel_ProSyncActivated(object sender, EventArgs e)
    {
        Refresh().HandleFaulted(LogAspect.Tasks_BackgroundOperation);
    }

    void OnStatusChanged(AutoSyncStatus newValue)
    {
        // Only a change into Activated recomputes CanSync; ShowBeginSync and a change of
        // SyncSelectedLinesOnly set it back to true.
        if (newValue == AutoSyncStatus.Activated)
        {
            // Disable ProSyncing synced depositions unless 'Try Again' button is specifically clicked.
            CanSync = this.SelectedDeposition?.Attributes?.SyncInfo == null;
        }
    }

    #endregion

    #region Properties

    public Options<string> Models { get; } = new Options<string>();

    public IAutoSyncSettingsViewModel SettingsModel { get; }

    public ITranscriptSyncherViewModel SyncherModel
    {
        get;
        set;
    }

    public IAutoSyncStoreViewModel StoreModel
    {
        get;
        set;
    }

    public ICaseContext CaseContext { get; }

    /// <inheritdoc />
    public AutoSyncStatus Status
    {
        get => _status;
        set
        {
            // The derived flags below are re-announced only when the value actually changes.
            if (Notifier.SetProperty(ref _status, value))
            {
                OnStatusChanged(value);
                OnPropertyChanged(nameof(IsProSyncAvailable));
                OnPropertyChanged(nameof(IsProSyncIdle));
                OnPropertyChanged(nameof(IsProSyncQueued));
                OnPropertyChanged(nameof(IsProSyncInUse));
                OnPropertyChanged(nameof(IsProSyncCancelling));
                OnPropertyChanged(nameof(IsProSyncActivated));
                OnPropertyChanged(nameof(IsProSyncStoreVisible));
                OnPropertyChanged(nameof(Status)); // Update wallet balance
            }
        }
    }

    public bool? IsProSyncStoreVisibleOverride
    {
        get => _isProSyncStoreVisibleOverride;
        set
        {
            if (Notifier.SetProperty(ref _isProSyncStoreVisibleOverride, value))
            {
                OnPropertyChanged(nameof(IsProSyncStoreVisible));
                OnPropertyChanged(nameof(IsProSyncStoreVisibleOverride));
            }
        }
    }

    /// <summary>
    /// A false override hides the store in every status. Otherwise it shows in ReadyForActivation
    /// or when the override is true, for example an Activated deposition after
    /// ManageProSyncCredits.
    /// </summary>
    public bool IsProSyncStoreVisible => IsProSyncStoreVisibleOverride == false 
        ? false 
        : Status == AutoSyncStatus.ReadyForActivation || 
        (IsProSyncStoreVisibleOverride == true);

    /// <inheritdoc />
    public bool IsProSyncAvailable => Status == AutoSyncStatus.ReadyForActivation;

    /// <inheritdoc />
    public bool IsProSyncActivated => Status is AutoSyncStatus.Activated or AutoSyncStatus.Syncing or AutoSyncStatus.Cancelling;

    /// <inheritdoc />
    public bool IsProSyncIdle => Status == AutoSyncStatus.Activated;

    /// <inheritdoc />
    public bool IsProSyncQueued => Status == AutoSyncStatus.Queued;

    /// <inheritdoc />
    public bool IsProSyncInUse => Status is AutoSyncStatus.Syncing or AutoSyncStatus.Cancelling;

    /// <inheritdoc />
    public bool IsProSyncCancelling => Status == AutoSyncStatus.Cancelling;

    /// <inheritdoc />
    public bool CanSync
    {
        get => _canSync;
        set => Notifier.SetProperty(ref _canSync, value);
    }

    public bool HasValidSegments
    {
        get => _hasValidSegments;
        set
        {
            if (Notifier.SetProperty(ref _hasValidSegments, value))
            {
                OnPropertyChanged(nameof(IsProSyncAvailable));
                OnPropertyChanged(nameof(HasValidSegments));
            }
        }
    }

    /// <inheritdoc />
    public bool IsAdvancedOptionsVisible
    {
        get => _isAdvancedOptionsVisible;
        set => Notifier.SetProperty(ref _isAdvancedOptionsVisible, value);
    }

    /// <inheritdoc />
    public IExecutionStatus ExecutionStatus
    {
        get => _executionStatus;
        set => Notifier.SetProperty(ref _executionStatus, value);
    }

    /// <inheritdoc />
    public bool SyncSelectedLinesOnly
    {
        get => _syncSelectedLinesOnly;
        set
        {
            if (Notifier.SetProperty(ref _syncSelectedLinesOnly, value))
            {
                this.CanSync = true;
                OnPropertyChanged(nameof(SyncSelectedLinesOnly));
            }
        }
    }

    public bool ResyncSynchedLines
    {
        get => _resyncSynchedLines;
        set => Notifier.SetProperty(ref _resyncSynchedLines, value);
    }

    /// <inheritdoc />
    public bool IsExpanded
    {
        get => _isExpanded;
        set => Notifier.SetProperty(ref _isExpanded, value);
    }

    /// <inheritdoc />
    public Deposition SelectedDeposition
    {
        get => _selectedDeposition;
        set
        {
            // A changed value starts a fire-and-forget Refresh whose faults are only logged.
            if (Notifier.SetProperty(ref _selectedDeposition, value))
            {
                OnSelectedDepositionChanged();
                OnPropertyChanged(nameof(SelectedDeposition));
            }
        }
    }

    #endregion

    private readonly struct SyncResult
    {
        #region Static

        /// <summary>
        /// Zero score and an empty word range, which IsNone reports as none.
        /// </summary>
        public static SyncResult None { get; } = new(0, RangeI.Empty);

        #endregion

        public SyncResult(float score, RangeI wordRange)
        {
            Score = score;
            WordRange = wordRange;
        }

        /// <summary>
        /// True when either the score is zero or the word range is empty.
        /// </summary>
        public bool IsNone => Score == 0 || WordRange.IsEmpty;

        public float Score { get; }
        public RangeI WordRange { get; }
    }
}
