/*
 * Queues forced-alignment sync jobs for deposition transcripts and runs them one at a time. A
 * caller adds a job through either public AddToSyncQueue overload: the first loads and checks the
 * deposition's lines, segments and media, then passes everything to the second. The second wraps
 * the alignment in case-scoped work and hands it to the private overload. If no job is running,
 * that job becomes Current and runs at once; otherwise it waits in Queue. When a job ends,
 * RunSyncJob promotes the next queued job, so Current and Queue change only under SyncLock.
 */
using OblaRo.IO.Formats;
using System.Diagnostics;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Threading;
using OblaRo.ViewModels.Designations;
using OblaRo.Logging;

namespace OblaRo.Transcripts;

[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(ITranscriptSyncService))]
public class TranscriptSyncService : ServiceBase, ITranscriptSyncService
{
    /// <summary>
    /// Called once per alignment run, so each job gets an aligner built from its own settings.
    /// </summary>
    private readonly Func<IForcedAlignerSettings, IForcedAligner> _alignerFactory;

    /// <summary>
    /// Holds only waiting jobs; the running job is kept in Current, not here. Every read and write
    /// of it in this class happens under SyncLock.
    /// </summary>
    protected ObservableList<TranscriptSyncJob> Queue { get; } = [];

    public TranscriptSyncService(
        Func<IForcedAlignerSettings, IForcedAligner> alignerFactory,
        IWorkList workList,
        IMediaContext mediaContext,
        Lazy<IOblaRoContext> oblaRoContext
    ) : base(oblaRoContext)
    {
        _alignerFactory = alignerFactory;
        MediaContext = mediaContext;
        // Jobs are created from this operation as long-running work tied to the held case and
        // reported through the work list.
        SyncOp = new CaseScopedOperation("Sync Transcript", TaskDispatcher.LongRunning, workList);
    }

    public async Task<ITranscriptSyncJob> AddToSyncQueue(Deposition deposition, IForcedAlignerSettings settings)
    {
        // Throws unless a case can be held; the hold is released when the using block below ends.
        if (!OblaRoContext.Case.TryHold(out var caseContext))
            throw new CaseNotAvailableException();

        using (caseContext)
        {
            if (!deposition.TryGetTranscriptLines(out var allLineRecords))
                throw new Exception("Failed to load lines for transcript.");

            // Segments are the deposition's children, so they must be loaded from the case
            // repository before they can be read.
            await deposition.LoadChildren(caseContext.Repository);
            var segmentRecords = deposition.Children.ReadOnly;
            var allSegments = segmentRecords.SelectToReadOnly(TranscriptToolkit.CreateSegmentModel);

            foreach (var segment in allSegments)
                await segment.PrepareSegment();

            var allLines = TranscriptToolkit.CreateLineModels(allLineRecords, deposition);
            var transcript = deposition.Transcript;
            // Fails before queueing if there is nothing to align against or no transcript to save
            // into.
            if (allLines.Count == 0 || allSegments.Count == 0 || transcript == null)
                throw new Exception("Failed to set up lines and segments for alignment.");

            allLines[0].Item.PageLine.To(allLines[^1].Item.PageLine);

            // Each segment must resolve to an existing media file, because alignment reads audio
            // from every segment.
            foreach (var segment in allSegments)
                if (!segment.Item.TryFindExistingMediaPath(out _))
                    throw new Exception("Media not found.");

            // Passes the full line list as both the lines to sync and the context lines, which
            // makes this a whole-transcript sync.
            return AddToSyncQueue(deposition, allLines, allLines, allSegments, settings);
        }
    }

    public bool RemoveFromSyncQueue(ITranscriptSyncJob job)
    {
        using (SyncLock.Lock())
        {
            // Jobs are matched by their Task, and only waiting jobs are searched, so the running
            // job is not removed here and false is returned for it.
            var toRemove = Queue.FirstOrDefault(j => j.Task == job.Task);
            if (toRemove != null)
            {
                Queue.Remove(toRemove);
                return true;
            }
        }

        return false;
    }

    public ITranscriptSyncJob AddToSyncQueue(
        Deposition deposition,
        IReadOnlyList<ITranscriptLineViewModel> syncLines,
        IReadOnlyList<ITranscriptLineViewModel> allLines,
        IReadOnlyList<ITranscriptSegmentViewModel> allSegments,
        IForcedAlignerSettings settings
    )
    {
        if (!OblaRoContext.Case.TryHold(out var caseContext))
            throw new CaseNotAvailableException();

        using (caseContext)
        {
            var token = SyncOp.CreateToken(caseContext);
            // The work delegate is only defined here; it runs when the job is started by
            // RunSyncJob.
            var async = token.CreateWork(async status =>
            {
                status.Message = $"Syncing '{deposition.Id}'...";
                await Align(deposition, syncLines, allLines, allSegments, settings, status);
            });

            var job = new TranscriptSyncJob(deposition, syncLines, allLines, allSegments, settings, async);
            // Not awaited, so this method returns the job at once; a fault in the queueing chain
            // is logged instead of thrown to the caller.
            AddToSyncQueue(job, token).HandleFaulted(LogAspect.Tasks_BackgroundOperation);

            return job;
        }
    }

    private async Task AddToSyncQueue(TranscriptSyncJob job, CaseScopedExecutionToken token)
    {
        var isCurrent = false;

        try
        {
            using (SyncLock.Lock())
            {
                // Decides under the lock whether this job runs now; two callers cannot both see
                // Current as null and run together.
                if (Current == null)
                {
                    Current = job;
                    isCurrent = true;
                }
                else
                    Queue.Add(job);
            }

            if (isCurrent)
                await RunSyncJob(job);
        }
        finally
        {
            // Disposed when this call finishes, whether the job ran, was queued or failed.
            token.Dispose();
        }
    }

    /// <summary>
    /// Runs a job and then, in the finally block, the next waiting job in order of arrival. For
    /// example, with A running and B, C queued, A's end makes B Current and recurses; B's end makes
    /// C Current; C's end sets Current to null. A failing job still promotes the next one.
    /// </summary>
    private async Task RunSyncJob(TranscriptSyncJob job)
    {
        TranscriptSyncJob? nextJob = null;

        try
        {
            OnPropertyChanged(nameof(Current));
            OnPropertyChanged(nameof(IsSyncing));
            await job.Start();
        }
        finally
        {
            using (SyncLock.Lock())
            {
                // The job passed in must still be Current; anything else means the queue state was
                // changed outside this chain.
                Guard.IsTrue(Current == job, "isCurrent");
                if (Queue.Count > 0)
                {
                    nextJob = Queue[0];
                    Queue.RemoveAt(0);
                    Current = nextJob;
                }
                else
                    Current = null;
            }

            OnPropertyChanged(nameof(Current));
            OnPropertyChanged(nameof(IsSyncing));

            // Recursion keeps the whole queue running on the call chain of the job that started
            // it.
            if (nextJob != null)
                await RunSyncJob(nextJob);
        }
    }

    private async Task<PageLineRange> Align(
        Deposition deposition,
        IReadOnlyList<ITranscriptLineViewModel> syncLines,
        IReadOnlyList<ITranscriptLineViewModel> allLines,
        IReadOnlyList<ITranscriptSegmentViewModel> allSegments,
        IForcedAlignerSettings settings,
        IExecutionStatus status
    )
    {
        if (!OblaRoContext.Case.TryHold(out var caseContext))
            throw new CaseNotAvailableException();

        // With no lines to sync, nothing is aligned, logged or saved.
        if (syncLines.Count == 0)
            return PageLineRange.Empty;

        using (caseContext)
        using (OblaRoContext.SuppressSystemSleep())
        {
            var sw = Stopwatch.StartNew();
            var syncSource = await TranscriptionSource.Create(deposition, syncLines, allLines, allSegments, settings, MediaContext);
            ILineSink? log = null;

            var pgln = syncLines[0].Item.PageLine.To(syncLines[^1].Item.PageLine);
            // Labels the run as "full" or by its page-line range, for example "12:1-14:25" for a
            // partial sync; the label names the log file too.
            var pglnSuffix = syncSource.IsFullSync ? "full" : $"{pgln.BeginPgLn}-{pgln.EndPgLn}";

            if (settings.IsLoggingEnabled)
            {
                var logExtension = "." + pglnSuffix + "-log.txt";
                // Replaces the transcript file's extension, so a transcript "dep.ptx" gets the log
                // "dep.full-log.txt" for a full sync.
                var logFilePath = Path.ChangeExtension(deposition.Transcript.GetAbsoluteFilePath(), logExtension);
                // Removes the log of an earlier run with the same label, so the file holds only
                // this run.
                File.Delete(logFilePath);
                log = new SimpleFileLogger(logFilePath);
                var serializer = new JsonSerializer();
                log.AppendLine("SETTINGS:" + Str.Nl + serializer.Serialize(settings));
            }

            log?.AppendLine($"SYNC BEGIN ({pglnSuffix.ToUpper()}; {syncSource.AudiblePageLineRange} audible).");
            Log.Info("ProSync begin: " + pglnSuffix.ToUpper(), LogAspect.Transcript_Synching);

            try
            {
                using TempFolder _ = new(MediaContext.FileManager);

                LogSegments(allSegments, log);

                // Progress is split into bands: alignment reports 0–80% and assignment 95–98%; the
                // finally block sets 100%.
                var alignStatus = status.ToRange(0f, 0.80f);
                status.ToRange(0.80f, 0.95f);
                var assignStatus = status.ToRange(0.95f, 0.98f);
                // Existing sync data for the lines being synced is cleared before the new
                // alignment is assigned.
                await syncSource.ClearSync();

                log?.AppendLine($"SYNCING {syncSource.SyncPageLineRange}; {syncSource.SyncTranscriptTimeRange}");

                var forcedAligner = _alignerFactory(settings);
                var transcription = await forcedAligner.Align(syncSource, log, alignStatus);
                var newPgLines = await syncSource.AssignSyncInfo(transcription, assignStatus);

                // If alignment assigned no lines, the method returns before validating or saving,
                // so stored data is left as cleared in memory only.
                if (newPgLines.IsEmpty)
                {
                    log?.AppendLine("SYNC END; NOTHING SYNCED");
                    return PageLineRange.Empty;
                }

                var timeRange = syncSource.GetTranscriptTimeRange(newPgLines);
                log?.AppendLine($"SYNC END {newPgLines}; {timeRange}");

                await TranscriptToolkit.ValidateSync(allLines, allSegments);
                LogSegments(allSegments, log);

                sw.Stop();

                // Elapsed time is recorded as sync info only for full syncs, after the stopwatch
                // has stopped.
                if (syncSource.IsFullSync)
                {
                    var info = syncSource.AssignSyncInfo(sw.Elapsed);

                    if (info != null)
                    {
                        var serializer2 = new JsonSerializer();
                        log?.AppendLine("SYNCINFO:" + Str.Nl + serializer2.Serialize(info));
                    }
                }

                await TranscriptToolkit.SaveTranscript(deposition, syncSource.AllSegments, syncSource.AllLines, caseContext.Repository);

                // The returned range spans from the first segment with lines to the last, not only
                // the lines synced in this run.
                var pgl1 = syncSource.AllSegments.First(s => !s.PageLineRange.IsEmpty).PageLineRange.Begin;
                var pgl2 = syncSource.AllSegments.Last(s => !s.PageLineRange.IsEmpty).PageLineRange.End;

                log?.AppendLine("Saved.");
                log?.AppendLine($"SYNC END ({pgl1}-{pgl2}).");
                Log.Info($"ProSync end: ({pgl1}-{pgl2}).", LogAspect.Transcript_Synching);

                return new PageLineRange(pgl1, pgl2);
            }
            catch (OperationCanceledException)
            {
                log?.AppendLine("AUTOSYNC END (CANCELLED).");
                Log.Info("Autosync end (cancelled)", LogAspect.Transcript_Synching);
                throw;
            }
            catch (Exception ex)
            {
                log?.AppendLine($"ERROR: {ex.Message}{Str.Nl}{ex.Unwrap().StackTrace}(");
                log?.AppendLine("AUTOSYNC END (FAILED).");
                Log.Info("Autosync end (failed): " + ex.Message + Str.Nl + ex.Unwrap().StackTrace, LogAspect.Transcript_Synching);

                var msg = "ProSync failed for the following transcript:" + Str.Nl2 + deposition.Id + Str.Nl2 +
                          "The error message was '" + ex.Message + "'." + Str.Nl2 + "Please see the log for more information.";

                // Other failures are shown to the user and then rethrown, so the job's task still
                // faults.
                await MediaContext.NavigationService.ShowWarningDialog(msg);
                throw;
            }
            finally
            {
                status.PercentComplete = 1f;
            }
        }
    }

    private static void LogSegments(IReadOnlyList<ITranscriptSegmentViewModel> segments, ILineSink? log)
    {
        // Writes nothing when logging is off, so callers can pass a null log freely.
        if (log != null)
        {
            log.AppendLine("SEGMENTS:");

            foreach (var segment in segments)
                log.AppendLine($"[#{segment.Item.Limit.SegmentBarcodeId}]: {segment.PageLineRange} ({segment.Item.TimeRange})");
        }
    }

    /// <summary>
    /// Resolved through MediaContext on each access rather than stored.
    /// </summary>
    private ITranscriptToolkit TranscriptToolkit => MediaContext.TranscriptToolkit;
    private IMediaContext MediaContext { get; }
    private CaseScopedOperation SyncOp { get; }
    /// <summary>
    /// Exposes the waiting jobs, not the running one, as a read-only view through the interface.
    /// </summary>
    IReadOnlyList<ITranscriptSyncJob> ITranscriptSyncService.Queue => Queue;
    public ITranscriptSyncJob? Current { get; private set; }
    public bool IsSyncing => Current != null;
}
