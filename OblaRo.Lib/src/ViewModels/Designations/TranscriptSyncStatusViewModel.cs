/*
 * Keeps a per-case list of deposition rows showing transcript sync results, works out summary
 * score statistics over them, and exports them as tab-separated text to the clipboard. A case open
 * event, the view appearing, or a change in the toolkit's deposition list runs Refresh. Refresh
 * rebuilds the rows from the toolkit's depositions, recomputes the statistics, and then loads sync
 * history for every row. A half-second timer runs only while the view is shown and updates the
 * elapsed time of the current sync job. Closing the case unhooks the change handler and empties
 * both lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Humanizer;
using MvvmCross.ViewModels;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Dto;
using OblaRo.Extensions;
using OblaRo.Messaging;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Threading;
using OblaRo.Transcripts;

namespace OblaRo.ViewModels.Designations
{
    [ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(ITranscriptSyncStatusViewModel))]
    public class TranscriptSyncStatusViewModel : DockableViewModelBase, ITranscriptSyncStatusViewModel
    {
        /// <summary>
        /// All rows for the open case; RebuildDepositionOptions replaces them in one step, and
        /// OnCaseClosed empties the list.
        /// </summary>
        public ObservableList<TranscriptSyncStatusItemViewModel> Depositions { get; } = new();

        /// <summary>
        /// The rows the selection-based commands work on (history load, delete and clipboard copy);
        /// it is kept apart from Depositions and is cleared with it when the case closes.
        /// </summary>
        public ObservableList<TranscriptSyncStatusItemViewModel> SelectedDepositions { get; } = new();

        bool _isSynching;
        IExecutionStatus _executionStatus;
        IExecutionStatus _depositionExecutionStatus;
        AutoSyncStatus _status;
        string _statusCaption = string.Empty;
        TranscriptSyncStatusItemViewModel _synchingDeposition;
        double _batchClipDuration;
        double _firstBatchClipDuration;
        int _batchLineCount;
        int _firstBatchLineCount;
        int _rerunGapsWithMinLineCount;
        double _rerunGapsWithMinDuration;
        int _audioSampleRate;
        bool _includeDisfluencies;
        bool _conservative;
        double _transcriptLineBeginPaddingSeconds;
        int _synchingDepositionNumber;
        int _synchingDepositionCount;
        double _batchPaddingDurationSeconds;
        int _batchLimitSynchedWordThreshold;
        int _gapLimitSynchedWordThreshold;
        int _batchRetryThreshold;
        float _medianScore;
        float _averageScore;
        float _averageScore99th;
        float _ninetyNinePctAbove;
        float _ninetyPctAbove;
        float _weightedAverageScore;

        /// <summary>
        /// Started in OnViewAppeared and stopped in OnViewDisappeared, so elapsed time only updates
        /// while the view is visible.
        /// </summary>
        System.Timers.Timer _progressTimer;
        TimeSpan _synchingDepositionTimeElapsed;

        ITranscriptSyncJob _currentJob;

        public IAutoSyncSettingsViewModel SettingsModel { get; }

        public ITranscriptToolkit TranscriptToolkit { get; set; }
        public ITranscriptSyncService SyncService { get; }

        public ITranscriptSyncJob CurrentJob
        {
            get => _currentJob;
            set => Notifier.SetProperty(ref _currentJob, value);
        }

        public IExecutionStatus ExecutionStatus
        {
            get => _executionStatus;
            set => Notifier.SetProperty(ref _executionStatus, value);
        }

        public IExecutionStatus DepositionExecutionStatus
        {
            get => _depositionExecutionStatus;
            set => Notifier.SetProperty(ref _depositionExecutionStatus, value);
        }

        public int SynchingDepositionNumber
        {
            get => _synchingDepositionNumber;
            set => Notifier.SetProperty(ref _synchingDepositionNumber, value);
        }

        public int SynchingDepositionCount
        {
            get => _synchingDepositionCount;
            set => Notifier.SetProperty(ref _synchingDepositionCount, value);
        }

        public TimeSpan SynchingDepositionTimeElapsed
        {
            get => _synchingDepositionTimeElapsed;
            set => Notifier.SetProperty(ref _synchingDepositionTimeElapsed, value);
        }

        public TranscriptSyncStatusItemViewModel SynchingDeposition
        {
            get => _synchingDeposition;
            set => Notifier.SetProperty(ref _synchingDeposition, value);
        }

        public bool IsSyncing
        {
            get => _isSynching;
            set => Notifier.SetProperty(ref _isSynching, value);
        }

        public string StatusCaption
        {
            get => _statusCaption;
            set => Notifier.SetProperty(ref _statusCaption, value);
        }

        /// <summary>
        /// Computed from Status, so it has no field of its own; the Status setter raises its change
        /// notification.
        /// </summary>
        public bool IsStatusVisible
        {
            get => Status == AutoSyncStatus.Syncing || Status == AutoSyncStatus.Cancelling;
        }

        public bool IsStopping
        {
            get => Status == AutoSyncStatus.Cancelling;
        }

        public AutoSyncStatus Status
        {
            get => _status;
            // Change notifications for the two derived flags are only raised when the stored value
            // actually changes.
            set
            {
                // SetProperty returns false when the new value equals the current one, and in that
                // case nothing else is raised.
                if (!Notifier.SetProperty(ref _status, value, out var prevValue))
                    return;
                OnPropertyChanged(nameof(IsStatusVisible));
                OnPropertyChanged(nameof(IsStopping));
                OnPropertyChanged(nameof(Status));
            }
        }

        public double BatchPaddingDurationSeconds
        {
            get => _batchPaddingDurationSeconds;
            set => Notifier.SetProperty(ref _batchPaddingDurationSeconds, value);
        }

        public double TranscriptLineBeginPaddingSeconds
        {
            get => _transcriptLineBeginPaddingSeconds;
            set => Notifier.SetProperty(ref _transcriptLineBeginPaddingSeconds, value);
        }

        public double BatchClipDurationSeconds
        {
            get => _batchClipDuration;
            set => Notifier.SetProperty(ref _batchClipDuration, value);
        }

        public double FirstBatchClipDurationSeconds
        {
            get => _firstBatchClipDuration;
            set => Notifier.SetProperty(ref _firstBatchClipDuration, value);
        }

        public int BatchLineCount
        {
            get => _batchLineCount;
            set => Notifier.SetProperty(ref _batchLineCount, value);
        }

        public int FirstBatchLineCount
        {
            get => _firstBatchLineCount;
            set => Notifier.SetProperty(ref _firstBatchLineCount, value);
        }

        public int RerunGapsWithMinLineCount
        {
            get => _rerunGapsWithMinLineCount;
            set => Notifier.SetProperty(ref _rerunGapsWithMinLineCount, value);
        }

        public double RerunGapsWithMinDurationSeconds
        {
            get => _rerunGapsWithMinDuration;
            set => Notifier.SetProperty(ref _rerunGapsWithMinDuration, value);
        }

        public int AudioSampleRate
        {
            get => _audioSampleRate;
            set => Notifier.SetProperty(ref _audioSampleRate, value);
        }

        public bool IncludeDisfluencies
        {
            get => _includeDisfluencies;
            set => Notifier.SetProperty(ref _includeDisfluencies, value);
        }

        public bool Conservative
        {
            get => _conservative;
            set => Notifier.SetProperty(ref _conservative, value);
        }

        public int GapLimitSynchedWordThreshold
        {
            get => _gapLimitSynchedWordThreshold;
            set => Notifier.SetProperty(ref _gapLimitSynchedWordThreshold, value);
        }

        public int BatchLimitSynchedWordThreshold
        {
            get => _batchLimitSynchedWordThreshold;
            set => Notifier.SetProperty(ref _batchLimitSynchedWordThreshold, value);
        }

        public int BatchRetryThreshold
        {
            get => _batchRetryThreshold;
            set => Notifier.SetProperty(ref _batchRetryThreshold, value);
        }

        public float AverageScore
        {
            get => _averageScore;
            set => Notifier.SetProperty(ref _averageScore, value);
        }

        public float WeightedAverageScore
        {
            get => _weightedAverageScore;
            set => Notifier.SetProperty(ref _weightedAverageScore, value);
        }

        public float AverageScore99th
        {
            get => _averageScore99th;
            set => Notifier.SetProperty(ref _averageScore99th, value);
        }

        public float MedianScore
        {
            get => _medianScore;
            set => Notifier.SetProperty(ref _medianScore, value);
        }

        public float NinetyNinePctAbove
        {
            get => _ninetyNinePctAbove;
            set => Notifier.SetProperty(ref _ninetyNinePctAbove, value);
        }

        public float NinetyPctAbove
        {
            get => _ninetyPctAbove;
            set => Notifier.SetProperty(ref _ninetyPctAbove, value);
        }


        /// <summary>
        /// Sync lifecycle states; only Syncing and Cancelling make the status area visible, and
        /// only Cancelling counts as stopping.
        /// </summary>
        public enum AutoSyncStatus
        {
            Unavailable,
            ReadyForActivation,
            Activating,
            Activated,
            Syncing,
            Cancelling
        }

        public async Task DeleteHistoryForSelected()
        {
            await DeleteHistory(SelectedDepositions.ReadOnly);
        }

        public async Task LoadHistoryForSelected()
        {
            await LoadHistory(SelectedDepositions.ReadOnly);
        }

        public async Task LoadHistoryForAll()
        {
            await LoadHistory(Depositions.ReadOnly);
        }

        public async Task CopySelectedWithHistoryToClipboard()
        {
            await CopyToClipboard(SelectedDepositions.ReadOnly, includeHistory: true);
        }
        
        public async Task CopySelectedToClipboard()
        {
            await CopyToClipboard(SelectedDepositions.ReadOnly, includeHistory: false);
        }

        public async Task CopyAllWithHistoryToClipboard()
        {
            await CopyToClipboard(Depositions.ReadOnly, includeHistory: true);
        }

        public async Task CopyAllToClipboard()
        {
            await CopyToClipboard(Depositions.ReadOnly, includeHistory: false);
        }

        /// <summary>
        /// The work runs on a background task, so the caller can await it without blocking the UI
        /// thread; an empty list is a no-op with no clipboard change and no message.
        /// </summary>
        public Task CopyToClipboard(IReadOnlyList<TranscriptSyncStatusItemViewModel> depos, bool includeHistory)
        {
            return Task.Run(() =>
            {
                if (depos.Count == 0)
                    return;

                string s = GetSyncStatusTsv(depos, includeHistory);
                ViewModelContext.Clipboard.Set(s);
                ViewModelContext.AppMessenger.Notify("Copied sync status to clipboard");
            });
        }

        /// <summary>
        /// Each row loads its own history in turn on a background task; the notice is only shown
        /// when at least one row was given.
        /// </summary>
        public Task LoadHistory(IReadOnlyList<TranscriptSyncStatusItemViewModel> depos)
        {
            return Task.Run(() =>
            {
                if (depos.Count == 0)
                    return;
                foreach (var depo in depos)
                {
                    depo.LoadHistory();
                }

                ViewModelContext.AppMessenger.Notify("Loaded history for selected transcripts");
            });
        }

        /// <summary>
        /// Same shape as LoadHistory: one pass over the rows on a background task, then a single
        /// notice, or nothing at all for an empty list.
        /// </summary>
        public Task DeleteHistory(IReadOnlyList<TranscriptSyncStatusItemViewModel> depos)
        {
            return Task.Run(() =>
            {
                if (depos.Count == 0)
                    return;
                foreach (var depo in depos)
                {
                    depo.DeleteHistory();
                }

                ViewModelContext.AppMessenger.Notify("Deleted history for selected transcripts");
            });
        }

        /// <summary>
        /// Only a running sync moves to Cancelling, so a status like Activated is left as it is;
        /// the current job, if any, is asked to stop either way.
        /// </summary>
        public async Task StopAutoSync()
        {
            if (Status == AutoSyncStatus.Syncing)
                Status = AutoSyncStatus.Cancelling;

            if (CurrentJob is { } job)
            {
                await job.Stop();
            }
        }

        /// <summary>
        /// Clears CurrentJob when no job is given, or when the given job is still the current one,
        /// so a late-finishing old job cannot clear a newer job; returns whether it cleared.
        /// </summary>
        private bool ClearCurrentJob(ITranscriptSyncJob ifEqualsThis = null)
        {
            if (ifEqualsThis == null || CurrentJob == ifEqualsThis)
            {
                CurrentJob = null;
                return true;
            }

            return false;
        }

        public async Task AutoSyncSelected()
        {
            throw new Exception("This feature is unavailable in this build.");
        }

        /// <summary>
        /// Rebuild must finish before history loads, because LoadHistoryForAll reads the
        /// Depositions list that the rebuild replaces.
        /// </summary>
        public Task Refresh()
        {
            return Task.Run(async () =>
            {
                await RebuildDepositionOptions();
                await LoadHistoryForAll();
            });
        }

        /// <summary>
        /// Runs each time the view appears, so it reloads the rows and resets the settings model to
        /// fresh defaults.
        /// </summary>
        protected override void OnViewAppeared()
        {
            if (ViewModelContext.Case.IsCaseOpen)
            {
                // Removing the handler before adding it keeps a single subscription when the view
                // appears more than once.
                TranscriptToolkit.DepositionsChanged -= TranscriptToolkit_DepositionsChanged;
                TranscriptToolkit.DepositionsChanged += TranscriptToolkit_DepositionsChanged;
            }


            base.OnViewAppeared();
            var settings = new ForcedAlignerSettings();
            settings.SetDefaults();
            SettingsModel.SetSettings(settings);

            _progressTimer.Start();
            // Not awaited; a fault in the background refresh goes to HandleFaulted instead of
            // being lost.
            Refresh().HandleFaulted(LogAspect.Tasks_BackgroundOperation);
        }

        protected override void OnViewDisappeared()
        {
            _progressTimer.Stop();
            base.OnViewDisappeared();
        }

        /// <summary>
        /// The handler is removed first, so a deposition change during the close cannot start a
        /// refresh that fills the lists again after they are cleared.
        /// </summary>
        protected override async Task OnCaseClosed(CaseClosedMessage msg)
        {
            TranscriptToolkit.DepositionsChanged -= TranscriptToolkit_DepositionsChanged;

            await base.OnCaseClosed(msg);

            SelectedDepositions.Clear();
            Depositions.Clear();
        }

        /// <summary>
        /// The first refresh is awaited before subscribing, so the rows exist before change events
        /// can trigger another rebuild.
        /// </summary>
        protected override async Task OnCaseOpened(CaseOpenedMessage msg)
        {
            await base.OnCaseOpened(msg);

            await Refresh();
            TranscriptToolkit.DepositionsChanged += TranscriptToolkit_DepositionsChanged;
        }

        /// <summary>
        /// Returns quietly when the case cannot be held; otherwise the held context is disposed at
        /// the end of the method.
        /// </summary>
        private async Task RebuildDepositionOptions()
        {
            if (!ViewModelContext.Case.TryHold(out var caseContext))
                return;

            using var _ = caseContext;

            var depositions = TranscriptToolkit.Depositions;
            
            // Every deposition must have a transcript; the guard fails the rebuild before any rows
            // are built.
            foreach (var depo in depositions)
                Guard.IsNotNull(depo.Transcript, "transcript");

            // Only depositions whose children are not yet loaded are read, all through one read
            // repository; when all are loaded the repository is never opened.
            var toLoad = depositions.Where(d => !d.HasLoadedChildren).ToReadOnly();
            if (toLoad.Count > 0)
            {
                using var repo = await caseContext.Repository.OpenRead();
                await repo.LoadChildren(toLoad);
            }

            // One default settings object is shared by every new row.
            var settings = new ForcedAlignerSettings();
            settings.SetDefaults();
            var depoViewModels = depositions.SelectToReadOnly(d => new TranscriptSyncStatusItemViewModel(d, settings, ViewModelContext));

            Depositions.SetItems(depoViewModels);
            ComputeStats();
        }

        /// <summary>
        /// Fills the six score properties from the rows' current sync scores. Rows with no score
        /// are left out of the plain statistics, and when no row has a score the list holds a
        /// single 0, so every statistic comes out as 0 and no empty sequence is averaged.
        /// </summary>
        private void ComputeStats()
        {
            var depos = Depositions.ReadOnly;

            var scores = depos
                .Select(d => d.Item.Attributes?.SyncInfo?.Score)
                .WhereHasValue()
                .DefaultIfEmpty()
                .ToList();

            // Keeps the top 99% of scores, rounded down. Example: 10 scores give (int)9.9 = 9, so
            // the lowest score is dropped; 1 score gives 0, and the fallback below puts back that
            // single top score.
            var ninetyPctAbove = scores.OrderDescending().Take((int)(scores.Count * 0.99)).ToList();
            if (ninetyPctAbove.Count == 0)
                ninetyPctAbove.Add(scores.OrderDescending().DefaultIfEmpty(0).First());

            // The total counts the duration of every row, with or without a score.
            var totalTime = depos
                .Select(d => d.Duration)
                .DefaultIfEmpty()
                .Sum().TotalSeconds;

            // Each scored row adds score times its seconds divided by the total. Example: 0.9 over
            // 60 s and 0.5 over 30 s, with total 90, give 0.6 + 0.167 = 0.767; an unscored row of
            // 30 s would raise the total to 120 and lower the result as if it scored 0.
            var weightedScore = depos
                .Where(d => (d.Item.Attributes?.SyncInfo?.Score).HasValue)
                .Select(d => (d.Item.Attributes.SyncInfo.Score * d.Duration.TotalSeconds) / totalTime)
                .DefaultIfEmpty()
                .Sum();

            AverageScore99th = ninetyPctAbove.Average();
            AverageScore = scores.Average();
            WeightedAverageScore = (float)weightedScore;
            MedianScore = scores.Median();
            NinetyPctAbove = scores.Percentile(0.1f);
            NinetyNinePctAbove = scores.Percentile(0.01f);
        }

        /// <summary>
        /// Writes a header row with eight tab-separated columns, then one row per deposition that
        /// has a current sync result; depositions without one are skipped, together with their
        /// history.
        /// </summary>
        private static string GetSyncStatusTsv(IReadOnlyList<TranscriptSyncStatusItemViewModel> depos, bool includeHistory)
        {
            var sb = new StringBuilder();
            sb.AppendLine("Transcript ID\tDuration\tScore\tRuntime\tRate\tMax Skip\tVersion\tSynched On");
            foreach (var depo in depos)
            {
                var syncInfo = depo.Item.GetAttributes().SyncInfo;
                if (syncInfo == null)
                    continue;
                
                sb.AppendLine(GetSyncStatusTsv(depo.Item, depo.Duration, syncInfo));

                if (!includeHistory)
                    continue;
                // Uses history already on the transcript and loads it through the row only when it
                // is null.
                var syncHistory = depo.Item.Transcript.SyncHistory ?? depo.LoadHistory();
                foreach (var historyItem in syncHistory)
                    sb.AppendLine(GetSyncStatusTsv(depo.Item, depo.Duration, historyItem));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Builds one row in the same column order as the header; the transcript ID is wrapped in
        /// quotes, and null values in the sync info give empty cells.
        /// </summary>
        private static string GetSyncStatusTsv(Deposition depo, TimeSpan duration, TranscriptSyncInfo syncInfo)
        {
            var id = depo.Id ?? string.Empty;
            var dur = duration.ToDurationString(0, false);
            var score = $"{syncInfo?.Score}" ?? "";
            var runtime = $"{syncInfo?.SynchRuntime}" ?? "";
            var rate = $"{syncInfo?.SynchRate}" ?? "";
            var maxSkip = $"{syncInfo?.MaxContiguousSkippedLineCount}" ?? "";
            var version = $"{syncInfo?.SynchedByVersion}" ?? "";
            var time = syncInfo?.SynchedOn.ToTranscriptDateTimeString(false) ?? "";

            return $"\"{id}\"\t{dur}\t{score}\t{runtime}\t{rate}\t{maxSkip}\t{version}\t{time}";
        }

        /// <summary>
        /// Any change to the toolkit's deposition list triggers a full rebuild and history reload.
        /// </summary>
        private Task TranscriptToolkit_DepositionsChanged(object sender, EventArgs e)
        {
            return Refresh();
        }

        /// <summary>
        /// A System.Timers.Timer with no synchronizing object raises this on a thread-pool thread,
        /// so the property is set from a background thread.
        /// </summary>
        private void ProgressTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (CurrentJob is { } job)
            {
                // Elapsed time is measured from when the current job was created, not from when
                // this view started watching it.
                SynchingDepositionTimeElapsed = DateTime.Now - job.CreatedOn;
                return;
            }

            // Resets to zero whenever there is no job, so a finished job's time is not left on
            // screen.
            SynchingDepositionTimeElapsed = TimeSpan.Zero;
        }

        public TranscriptSyncStatusViewModel(
            ITranscriptSyncService syncService,
            IAutoSyncSettingsViewModel settingsModel,
            ITranscriptToolkit transcriptToolkit,
            IViewModelContext viewModelContext) : base(viewModelContext)
        {
            DisplayName = "ProSync QC";
            TranscriptToolkit = transcriptToolkit;
            SettingsModel = settingsModel;
            SyncService = syncService;

            // Ticks every 500 ms; it is created here but only started when the view appears.
            _progressTimer = new System.Timers.Timer(TimeSpan.FromSeconds(0.5).TotalMilliseconds);
            _progressTimer.Elapsed += ProgressTimer_Elapsed;

            SetViewSynchronizationEnabled(Depositions, true);
            SetViewSynchronizationEnabled(SelectedDepositions, true);
        }
    }
}
