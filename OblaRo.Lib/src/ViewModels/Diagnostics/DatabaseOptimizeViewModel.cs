/*
 * Runs a maintenance pass on the case database and reports progress, log messages and a health
 * verdict for binding. OptimizeDatabase refuses to run while IsWorking is set, takes a snapshot of
 * the purge options, and may ask the user about exporting activity. It then runs a partial check,
 * an upgrade, an optional export and purge, a reindex, an optimize and a full check, passing most
 * steps through DoWithDatabase. Each step attaches its own progress handler only while it runs,
 * and each handler maps progress into a third of PercentComplete. DatabaseHealth is a three-state
 * value behind three derived flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.IO.Export;
using OblaRo.Messaging;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Threading;

namespace OblaRo.ViewModels.Diagnostics;

/// <summary>
/// The optimize database view model interface.
/// </summary>
public interface IDatabaseOptimizeViewModel : IDatabaseToolViewModel
{
}

/// <summary>
/// The optimize database view model.
/// </summary>
[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IDatabaseOptimizeViewModel))]
public class DatabaseOptimizeViewModel
    : DatabaseToolViewModelBase, IDatabaseOptimizeViewModel
{
    /// <summary>
    /// Null means unknown, true means healthy and false means damaged; the DatabaseHealth setter
    /// keeps the three IsDatabase* flags in step with it.
    /// </summary>
    private bool? _databaseHealth;
    private int _purgeCaseActivityLogThresholdDays;
    private bool _purgeCaseActivityLog;
    private bool _isCaseActivityLoggingEnabled;

    /// <summary>
    /// This type is registered as a single instance, so these fields keep their values between uses
    /// of the view; OnViewAppeared resets the purge options each time.
    /// </summary>
    public DatabaseOptimizeViewModel(IDataContext dataContext,
        IViewModelContext viewModelContext)
        : base(dataContext, viewModelContext)
    {
        this.DisplayName = "Optimize Database";
    }

    /// <summary>
    /// The optimize/upgrade database async work item.
    /// </summary>
    public async Task OptimizeDatabase()
    {
        // Checking and setting IsWorking under the same lock lets only one call through at a time;
        // any overlapping call returns at once and does nothing.
        using (TimedLocker.Lock(this.SyncLock))
        {
            if (this.IsWorking)
                return;

            this.IsWorking = true;
        }

        try
        {
            // Both purge options are copied here so that edits made in the UI during the awaits
            // below do not change the run that has already started.
            string? exportActivityPath = null;
            var usePurgeCaseActivityLog = this.PurgeCaseActivityLog;
            var useLogPurgePastDays = this.PurgeCaseActivityLogThresholdDays;

            // Any cancellation in this prompt, or in the file browser, throws
            // OperationCanceledException before ResetStatus, and the outer catch handles it like
            // any other cancellation.
            if (usePurgeCaseActivityLog)
                exportActivityPath = await this.GetCaseActivityExportPath();

            this.ResetStatus();
            this.AddMessageToLog("Optimizing Database...");
            this.Status = "Start";

            // The same db instance is passed to every step below, so all of them work on one
            // database.
            var db = this.GetCaseDatabase();
            bool isCorrupt = false;

            try
            {
                // The partial check runs first, so the upgrade and all later steps are reached
                // only when it reports IsOk; otherwise DatabaseCorruptException jumps to the empty
                // catch.
                var info = await this.DoWithDatabase<DatabaseHealthInfo>(db,
                    this.DbCheckPartial);

                if (!info.IsOk)
                    throw new DatabaseCorruptException();

                // The upgrade runs directly with ExecutionStatus.None rather than through
                // DoWithDatabase, so no progress handler is attached and no progress is reported.
                db.Upgrade(this.DataContext, ExecutionStatus.None);

                if (usePurgeCaseActivityLog)
                {
                    // A null path means the user chose to purge without exporting. If an export
                    // was requested and does not complete, the purge is skipped.
                    var exported = exportActivityPath == null
                        || await this.DoWithDatabase<bool>(db, (d, s)
                            => this.DbActivityExportInternal(d, exportActivityPath, s));

                    // The threshold is worked out after the export has finished. With the default
                    // of 10 days it is the current UTC time minus 10 days, and it is passed to
                    // PurgeCaseActivity as is.
                    var threshold = DateTime.UtcNow.Subtract(
                        TimeSpan.FromDays(useLogPurgePastDays));

                    if (exported)
                        await this.DoWithDatabase<bool>(db, (d, s)
                            => this.DbActivityPurgeInternal(d, threshold, s));
                    else
                        this.AddMessageToLog("Case activity was not purged because the export did not complete.");
                }

                // The purge, reindex and compact steps report failure by returning false,
                // and those results are not read. A failing step is logged and the remaining steps
                // still run.
                await this.DoWithDatabase<bool>(db, this.DbReindexInternal);
                await this.DoWithDatabase<bool>(db, this.DbOptimizeInternal);
                info = await this.DoWithDatabase<DatabaseHealthInfo>(db,
                    this.DbCheckFull);

                if (info.IsOk)
                    isCorrupt = true;
            }
            catch (DatabaseCorruptException)
            {
                // Handled next
            }

            if (!isCorrupt)
            {
                // This branch logs the damage, sets DatabaseHealth to false and awaits a warning
                // dialog, so IsWorking stays true until the dialog is closed.
                this.AddMessageToLog("Database is damaged.");
                this.Status = "Database is damaged.";
                this.DatabaseHealth = false;

                var message = "The selected case database file is damaged. Some information in the file may have already been lost." +
                              Str.Nl2 + "Restore from a recent backup if possible, or run Database First Aid to try to recover as much data as possible.";

                var dialog = this.NavigationService.CreateMessageDialog();
                dialog.Configure(message, "Optimize Database");
                dialog.Icon = MessageBoxIcon.Warning;
                await dialog.ShowDialog();
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation from any step ends up here, and PercentComplete is set to 1 so the
            // progress display ends at full.
            this.Status = "Idle";
            this.AddMessageToLog("The process was cancelled.");
            this.PercentComplete = 1f;
        }
        catch (InvalidOperationException)
        {
            // An InvalidOperationException from any step is reported as a load failure;
            // PercentComplete is left at its last value.
            this.Status = "Unable to load the database. Be sure the path is set to a valid case database file.";
            this.AddMessageToLog("Unable to load the database.");
        }
        finally
        {
            // Because this runs in finally, IsWorking is cleared on every exit path, including
            // exceptions that no catch above handles.
            using (TimedLocker.Lock(this.SyncLock))
                this.IsWorking = false;
        }
    }

    /// <summary>
    /// Get the path to export case activity.
    /// </summary>
    protected async Task<string?> GetCaseActivityExportPath()
    {
        // The dialog has three outcomes. No returns null, which means purge without exporting. Yes
        // opens a file browser. Any other result, such as Cancel, throws
        // OperationCanceledException.
        var config = MessageBox.Question("Do you want to export the case activity log before purging?" +
                      Str.Nl2 + "If you choose not to export, then all " +
                      "case activity purged from the log will be permanently lost.",
                "Optimize Database", "Yes, Export Case Activity Log");
        config.YesOkCaption = "Yes, Export then Purge";
        config.IsYesOptionVisible = true;
        config.NoCaption = "No, Purge without Exporting";
        config.IsNoOptionVisible = true;
        config.CancelCaption = "Cancel";
        config.IsCancelOptionVisible = true;
        config.ButtonOrder = MessageBoxButtonOrder.CancelNoYes;

        var mbResult = await this.NavigationService.ShowMessageDialog(config);

        if (mbResult == DialogResult.No)
            return null; // no export

        if (mbResult == DialogResult.Yes)
        {
            // The browser's result is returned unchanged; a null result would make
            // OptimizeDatabase purge without exporting, the same as choosing No.
            return await CaseActivityCsvExport.BrowseForOutputPath(
                this.OblaRoContext.Paths.DesktopFolder, this.NavigationService);
        }

        throw new OperationCanceledException();
    }

    /// <summary>
    /// Export activity in the case database to a file.
    /// </summary>
    protected bool DbActivityExportInternal(ICaseDatabase db, 
        string outputPath, IExecutionStatus? status)
    {
        // Cancellation is rethrown so the caller can stop the whole run. Other failures are logged
        // and return false, and OptimizeDatabase then skips the purge.
        try
        {
            this.AddMessageToLog("Exporting case activity...");

            IReadOnlyList<CaseActivity> activity;
            IReadOnlyList<User> users;

            // Both lists are materialised with ToReadOnly inside the read-only transaction, so the
            // CSV export below works from in-memory lists after the transaction is disposed.
            using (var tx = db.BeginTransaction(DatabaseAccess.ReadOnly))
            {
                var uSource = db.RecordSources.Users;
                var aSource = db.RecordSources.Activity;

                // Records that are not User, or not CaseActivity, are dropped. Activity is sorted
                // by ActivityOn, oldest first, before export.
                users = db.Select(tx, uSource, RecordRange.Default)
                    .ToReadOnlyWhereOfType<User>();

                activity = db.Select(tx, aSource, RecordRange.Default).OfType<CaseActivity>()
                    .OrderBy(r => r.ActivityOn).ToReadOnly();
            }

            CaseActivityCsvExport.Export(activity, users, outputPath,
                this.ViewModelContext.FileManager, status);

            return true;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            this.AddMessageToLog(ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Purge activity in the database.
    /// </summary>
    protected bool DbActivityPurgeInternal(ICaseDatabase db,
        DateTime threshold, IExecutionStatus? status)
    {
        // The method follows the same pattern as the export: cancellation propagates, and any
        // other exception is logged and turned into false.
        try
        {
            this.AddMessageToLog("Purging case activity...");
            db.PurgeCaseActivity(threshold, status);
            return true;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            this.AddMessageToLog(ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Reindex the case database.
    /// </summary>
    protected bool DbReindexInternal(ICaseDatabase db, IExecutionStatus status)
    {
        try
        {
            // The handler is attached before any work starts and removed in finally, so it is
            // detached whether reindexing succeeds, fails or is cancelled.
            status.Progress += this.HandleReindexProgress;
            this.Status = "Rebuilding database index";

            // Indices are rebuilt only for these seven record source locations.
            var locs = ReadOnlyArray.AsReadOnlyArray(new[]
            {
                RecordSourceLocation.L1Media,
                RecordSourceLocation.L2Media,
                RecordSourceLocation.L3Media,
                RecordSourceLocation.L4Media,
                RecordSourceLocation.Limits,
                RecordSourceLocation.Notebooks,
                RecordSourceLocation.Transcripts
            });

            db.RecreateIndices(locs, status);
            return true;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            this.AddMessageToLog(ex.Message);
            return false;
        }
        finally
        {
            status.Progress -= this.HandleReindexProgress;
        }
    }

    /// <summary>
    /// Optimize the case database.
    /// </summary>
    protected bool DbOptimizeInternal(ICaseDatabase db, IExecutionStatus status)
    {
        try
        {
            // As in reindexing, the progress handler is attached only for the duration of this
            // call.
            status.Progress += this.HandleOptimizeProgress;
            this.Status = "Optimizing database";

            db.Optimize(DatabaseOptimizationOptions.Full(false), status);
            return true;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            this.AddMessageToLog(ex.Message);
            return false;
        }
        finally
        {
            status.Progress -= this.HandleOptimizeProgress;
        }
    }

    /// <summary>
    /// Perform the partial database integrity check.
    /// </summary>
    protected DatabaseHealthInfo DbCheckPartial(ICaseDatabase db, IExecutionStatus status)
    {
        // The partial check asks CheckHealth for the IntegrityCheck level, and the full check
        // below asks for RecordCounts.
        return this.DbCheckInternal(db, DatabaseHealthCheckLevel.IntegrityCheck, status);
    }

    /// <summary>
    /// Perform the complete database integrity check.
    /// </summary>
    protected DatabaseHealthInfo DbCheckFull(ICaseDatabase db, IExecutionStatus status)
    {
        return this.DbCheckInternal(db, DatabaseHealthCheckLevel.RecordCounts, status);
    }

    /// <summary>
    /// Perform the database integrity check.
    /// </summary>
    protected DatabaseHealthInfo DbCheckInternal(ICaseDatabase db, 
        DatabaseHealthCheckLevel level, IExecutionStatus status)
    {
        // Unlike the other steps, this method has no catch, so exceptions from CheckHealth reach
        // OptimizeDatabase; only the handler is removed in finally.
        try
        {
            status.Progress += this.HandleCheckProgress;
            this.Status = "Checking database";
            // Status and DatabaseHealth are updated on both outcomes, so after any check the flags
            // reflect its latest result.
            var info = db.CheckHealth(level, false, status);

            if (info.IsOk)
            {
                this.Status = "Database is healthy.";
                this.DatabaseHealth = true;
            }
            else
            {
                this.Status = "Database is damaged.";
                this.DatabaseHealth = false;
            }

            return info;
        }
        finally
        {
            status.Progress -= this.HandleCheckProgress;
        }
    }

    /// <summary>
    /// Reset the status to idle.
    /// </summary>
    protected override void ResetStatus()
    {
        // Clearing DatabaseHealth to null makes IsDatabaseHealthUnknown true until a check sets it
        // again.
        base.ResetStatus();
        this.DatabaseHealth = null;
    }

    /// <summary>
    /// On view appeared/activated.
    /// </summary>
    protected override void OnViewAppeared()
    {
        // If TryHold fails, IsCaseActivityLoggingEnabled keeps its previous value. When it
        // succeeds, the held context is disposed by the using, and logging counts as enabled when
        // at least one ActivityLogAspect is set.
        if (this.ViewModelContext.Case.TryHold(out var heldCtx))
        {
            using (var ctx = heldCtx)
                this.IsCaseActivityLoggingEnabled =
                    ctx.CaseProperties.Settings.ActivityLogAspects.Count > 0;
        }

        base.OnViewAppeared();

        // Each time the view appears, purging is turned off and the threshold goes back to 10
        // days.
        this.PurgeCaseActivityLog = false;
        this.PurgeCaseActivityLogThresholdDays = 10;
    }

    private void HandleReindexProgress(object? sender, EventArgs e)
    {
        // The sender is taken to be the IExecutionStatus that raised Progress, as each step
        // subscribes only on the status it is given.
        var status = (IExecutionStatus)sender!;

        // Once cancellation is requested, the event no longer updates the log or the progress.
        if (status.CancellationToken.IsCancellationRequested)
            return;

        // A message is logged only when it is not blank and differs from LastMessage, so repeated
        // events carrying the same text do not add duplicate lines.
        if (status.Message != this.LastMessage
            && !String.IsNullOrWhiteSpace(status.Message))
            this.AddMessageToLog(status.Message);

        // Reindexing fills the first third of progress; for example, 0.5 gives 0.5 / 3, about
        // 0.167.
        this.PercentComplete = status.PercentComplete / 3f;
    }

    private void HandleOptimizeProgress(object? sender, EventArgs e)
    {
        var status = (IExecutionStatus)sender!;

        if (status.CancellationToken.IsCancellationRequested)
            return;

        if (status.Message != this.LastMessage
            && !String.IsNullOrWhiteSpace(status.Message))
            this.AddMessageToLog(status.Message);

        // Optimizing fills the second third; for example, 0.5 gives 0.33 + 0.167, about 0.497, and
        // 1.0 gives about 0.663.
        this.PercentComplete = 0.33f + status.PercentComplete / 3f;
    }

    private void HandleCheckProgress(object? sender, EventArgs e)
    {
        var status = (IExecutionStatus)sender!;

        if (status.CancellationToken.IsCancellationRequested)
            return;

        if (status.Message != this.LastMessage
            && !String.IsNullOrWhiteSpace(status.Message))
            this.AddMessageToLog(status.Message);

        // Checking fills the last third; for example, 1.0 gives 0.66 + 0.333, about 0.993. The
        // first, partial check also uses this handler, so it reports into this range as well.
        this.PercentComplete = 0.66f + status.PercentComplete / 3f;
    }

    /*
     * PROPERTIES
     */ 

    /// <summary>
    /// Get a value indicating whether the database health is healthy.
    /// </summary>
    protected bool? DatabaseHealth
    {
        get => _databaseHealth;
        set
        {
            // Property-changed events, including those for the three derived flags, are raised
            // only when SetProperty reports that the stored value changed.
            if (this.Notifier.SetProperty(ref _databaseHealth, value))
            {
                this.OnPropertyChanged(nameof(this.IsDatabaseHealthy));
                this.OnPropertyChanged(nameof(this.IsDatabaseUnhealthy));
                this.OnPropertyChanged(nameof(this.IsDatabaseHealthUnknown));
                this.OnPropertyChanged(nameof(this.DatabaseHealth));
            }
        }
    }

    /// <summary>
    /// Get a value indicating whether the database is healthy.
    /// </summary>
    public bool IsDatabaseHealthy => this.DatabaseHealth == true;

    /// <summary>
    /// Get a value indicating whether the database is unhealthy.
    /// </summary>
    public bool IsDatabaseUnhealthy => this.DatabaseHealth == false;

    /// <summary>
    /// Get a value indicating whether the database health is unknown.
    /// </summary>
    public bool IsDatabaseHealthUnknown => !this.DatabaseHealth.HasValue;

    /// <summary>
    /// Gets or sets a value indicating whether the case activity log should be purged.
    /// </summary>
    public bool PurgeCaseActivityLog
    {
        get => _purgeCaseActivityLog;
        set
        {
            // Change notification is raised only when the value actually changes.
            if (this.Notifier.SetProperty(ref _purgeCaseActivityLog, value))
                this.OnPropertyChanged(nameof(this.PurgeCaseActivityLog));
        }
    }

    /// <summary>
    /// Gets or sets a value indicating number of days past to keep in the list.
    /// </summary>
    public int PurgeCaseActivityLogThresholdDays
    {
        get => _purgeCaseActivityLogThresholdDays;
        set
        {
            // OptimizeDatabase copies this value when a run starts and uses it as the number of
            // days subtracted from the current UTC time.
            if (this.Notifier.SetProperty(ref _purgeCaseActivityLogThresholdDays, value))
                this.OnPropertyChanged(nameof(this.PurgeCaseActivityLogThresholdDays));
        }
    }

    /// <summary>
    /// Gets a value indicating whether case activity logging is enabled.
    /// </summary>
    public bool IsCaseActivityLoggingEnabled
    {
        get => _isCaseActivityLoggingEnabled;
        set
        {
            // OnViewAppeared sets this from the case's activity log settings, and the property
            // lets the view know whether activity logging is on.
            if (this.Notifier.SetProperty(ref _isCaseActivityLoggingEnabled, value))
                this.OnPropertyChanged(nameof(this.IsCaseActivityLoggingEnabled));
        }
    }
}
