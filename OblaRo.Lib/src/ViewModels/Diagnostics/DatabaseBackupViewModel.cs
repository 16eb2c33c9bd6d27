/*
 * Lists, creates, verifies, restores and deletes SQLite-style copies of the active case database
 * that sit in the case folder, keeping them in the observable Backups list for the view.
 * LoadBackups scans the folder and fills Backups, and CheckBackupsInternal reuses the database
 * handles it returns to run integrity checks. RestoreSelectedBackup, CreateBackup and CheckBackups
 * share one IsWorking flag, set and cleared under SyncLock, so only one of them runs at a time.
 * The three case-based operations first take a hold on the case context and release it when they
 * finish. CanRestoreSelectedBackup is false only when the selected backup has a known, failing
 * health result; with no selection or no result yet it is true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading.Tasks;
using Humanizer;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Services;
using OblaRo.Threading;

namespace OblaRo.ViewModels.Diagnostics
{
    /// <summary>
    /// Provides a ViewModel interface for backing up and restoring case databases.
    /// </summary>
    [ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IDatabaseBackupViewModel))]
    public sealed class DatabaseBackupViewModel : DatabaseToolViewModelBase, IDatabaseBackupViewModel
    {
        #region Member variables

        /// <summary>
        /// Factory for the text prompt; CreateBackup calls it once per backup to get a fresh
        /// dialog.
        /// </summary>
        private readonly Func<ITextPromptDialogViewModel> _textPromptModel;

        /// <summary>
        /// The token of the running backup check, kept so OnViewDisappeared can cancel the scan;
        /// null when no check is running.
        /// </summary>
        private ExecutionToken _scanBackupsToken;

        private FileDatabaseInfo _selectedBackup;
        private bool _isCheckingBackups;

        #endregion
        #region Construction

        /// <summary>
        /// Initializes a new instance of the <see cref="DatabaseBackupViewModel" /> class.
        /// </summary>
        /// <param name="dataContext">The data context.</param>
        /// <param name="workList">The work list.</param>
        /// <param name="textPromptModel">The text prompt ViewModel.</param>
        /// <param name="viewModelContext">The view model context.</param>
        public DatabaseBackupViewModel(IDataContext dataContext, IWorkList workList, Func<ITextPromptDialogViewModel> textPromptModel,
            IViewModelContext viewModelContext) : base(dataContext, viewModelContext)
        {
            DisplayName = "Backup & Restore";
            _textPromptModel = textPromptModel;
            // Every check token comes from this operation, so CancelCheck can cancel them all
            // through it.
            CheckBackupsOp = new WorkOperation("Load database backups", workList);
            SetViewSynchronizationEnabled(Backups, true);
        }

        #endregion
        #region Public methods

        /// <summary>
        /// Deletes the selected backup.
        /// </summary>
        /// <returns>Task.</returns>
        public async Task DeleteSelectedBackup()
        {
            // The selection is read once into a local so a selection change while the dialog is
            // open doesn't change which file gets deleted.
            FileDatabaseInfo backup = SelectedBackup;
            if (backup == null) return;

            // Check that they really want to delete
            var dialog = NavigationService.CreateMessageDialog();
            string msg = "Are you sure you want to delete the following case database backup?" + Str.Nl2 + backup.Filename + Str.Nl2 + "The backup will be permanently deleted.";
            dialog.Configure(msg, "Confirm Delete", "Delete Selected Backup", "Cancel", null);
            dialog.Icon = MessageBoxIcon.Question;
            DialogResult result = await dialog.ShowDialog();
            // Only an explicit Yes continues; Cancel or closing the dialog leaves the file alone.
            if (result != DialogResult.Yes) return;
            
            // Delete the backup
            try
            {
                // The list entry is removed only after the file is gone. Only IOException is
                // caught here, and then the list keeps the entry and the message is shown as the
                // status.
                File.Delete(backup.Path);
                Backups.Remove(backup);
            }
            catch (IOException ex)
            {
                Status = ex.Message;
            }
        }

        /// <summary>
        /// Shows the selected backup in the filesystem.
        /// </summary>
        /// <returns>Task.</returns>
        public async Task ShowSelectedBackupInFilesystem()
        {
            // With nothing selected the path is null and is passed to the command as is.
            string path = SelectedBackup?.Path;
            await Commands.OpenInFilesystem.Execute(path);
        }

        /// <summary>
        /// Restores the selected database backup.
        /// </summary>
        /// <returns>Task.</returns>
        public async Task RestoreSelectedBackup()
        {
            // The hold is released by the using block on every exit path, including the early
            // returns.
            if (!this.ViewModelContext.Case.TryHold(out ICaseContext caseContext)) return;
            using (caseContext)
            {
                bool refresh = false;
                // Test-and-set under the lock: if another operation holds IsWorking this call
                // returns without touching the flag. Once it is set, every later return passes
                // through the finally that clears it.
                lock (SyncLock)
                {
                    if (IsWorking) return;
                    IsWorking = true; // Mark "working" while the full task is processing
                }
                try
                {
                    // Don't restore while presenting because that may stop the presentation
                    if (NavigationService.Presentation.IsPresenting)
                    {
                        string notice = "The case database can't be restored while presenting." + Str.Nl2 + "Please stop presenting and try again.";
                        await NavigationService.ShowMessageDialog(notice, "Restore Backup");
                        return;
                    }

                    // Don't restore while processing something because that will fail
                    if (caseContext.Repository.HasPendingWriteTransactions)
                    {
                        string notice = "The case database can't be restored because the case database is busy." + Str.Nl2
                            + "Please wait until all current processes have finished and try again.";
                        await NavigationService.ShowMessageDialog(notice, "Restore Backup");
                        return;
                    }

                    // The presentation and busy-database checks above run before any status
                    // change, so refusing there leaves the previous status visible.
                    ResetStatus();
                    Status = "Restoring backup...";

                    FileDatabaseInfo backup = SelectedBackup;
                    string backupPath = backup?.Path;
                    string dbPath = caseContext.CasePaths.Database;
                    // A missing selection gives a null backupPath, which fails this check, so
                    // backup is known to be non-null from here on.
                    if (!OblaRoContext.FileManager.IsFile(backupPath) || !OblaRoContext.FileManager.IsFile(dbPath))
                    {
                        Status = "Database can't be found.";
                        PercentComplete = 1;
                        return;
                    }

                    // Get the new path for the original database
                    string name = Path.GetFileNameWithoutExtension(dbPath);
                    string ext = Path.GetExtension(dbPath);
                    string filename = name + "_previous" + ext;
                    string originalPath = Path.Combine(caseContext.CasePaths.CaseFolder, filename);
                    originalPath = OblaRoContext.FileManager.GetFirstAvailableFilePath(originalPath);
                    filename = Path.GetFileName(originalPath);

                    var dialog = NavigationService.CreateMessageDialog();

                    // Confirm with the user that they want to restore
                    string msg = "The backup \"" + backup.Filename + "\" will be renamed to \"oc_dbase.sqlite\". "
                        + "It will then be the active database for the current case." + Str.Nl2
                        + "The current database will be renamed to \"" + filename + "\"." + Str.Nl2
                        + "Do you want to continue restoring the selected backup?";
                    dialog.Configure(msg, "Confirm Restore", "Restore Selected Backup", "Cancel", null);
                    dialog.Icon = MessageBoxIcon.Question;
                    DialogResult result = await dialog.ShowDialog();
                    if (result != DialogResult.Yes) return;

                    try
                    {
                        // Check the health of the backup
                        Status = "Verifying backup...";
                        // The backup is opened and checked before any file is moved, so a bad
                        // backup never replaces the active database.
                        bool backupFound = TryGetDatabaseInfo(backup.Path, out FileDatabaseInfo newInfo, out ICaseDatabase database);
                        bool backupIsOk = false;
                        if (backupFound)
                        {
                            try
                            {
                                // Restore checks at the RecordCounts level, while creating and
                                // scanning backups use IntegrityCheck.
                                var rcLevel = DatabaseHealthCheckLevel.RecordCounts;
                                // The listed item is set to Pending so the view shows progress.
                                // newInfo is a separate object from TryGetDatabaseInfo, so its
                                // result is copied back onto the listed item below.
                                backup.Health = DatabaseHealthInfo.Pending(rcLevel);
                                DatabaseHealthInfo health = database.CheckHealth(rcLevel, silent: true, ExecutionStatus.None);
                                newInfo.Health = health;
                                backupIsOk = newInfo.Health.IsOk;
                                backup.Health = newInfo.Health;
                            }
                            catch (Exception ex)
                            {
                                // On a failed check the listed item's health goes back to unknown
                                // (null), and backupIsOk stays false.
                                backup.Health = null;
                                Log.Handle(ex, LogAspect.IO_Database);
                            }
                        }
                        else backup.Health = null;
                        // Reached as not OK when the file couldn't be opened, the check threw, or
                        // the check reported problems.
                        if (!backupIsOk)
                        {
                            msg = "The backup \"" + backup.Filename + "\" can't be restored "
                                + "because it has problems." + Str.Nl2 + "Please choose a different backup, or perform Database First Aid "
                                + "on the selected backup and try again.";
                            dialog.Configure(msg, "Unable to Restore");
                            dialog.Icon = MessageBoxIcon.Warning;
                            await dialog.ShowDialog();
                            return;
                        }

                        Log.Info("Restoring case database to '" + backup.Filename + "'.", LogAspect.IO_Database);

                        // Rename the original database to prevent overwriting it if it already exists with that
                        // name, because it is used when determining what version of the database we're starting with
                        // in case we need to downgrade.
                        Status = "Renaming current database";
                        // The order matters: the active database is moved aside first so the
                        // second move has a free target and the old data stays on disk under
                        // originalPath.
                        File.Move(dbPath, originalPath);

                        // Move the backup to become the current database
                        Status = "Restoring backup database";
                        // After this move the backup no longer exists at its old path, which is
                        // why the list is reloaded once the operation ends.
                        File.Move(backupPath, dbPath);

                        #region Refresh the case

                        // Close and re-open the case
                        Status = "Refreshing case";
                        // The case is closed and reopened so it works against the restored file
                        // instead of the moved one.
                        await Commands.RefreshCase.Execute();

                        #endregion

                        Status = "Backup restored successfully.";

                        var doneDialog = NavigationService.CreateMessageDialog();
                        doneDialog.Configure("The case database backup has been restored.", "Restore");
                        doneDialog.Icon = MessageBoxIcon.Info;
                        await doneDialog.ShowDialog();

                        Log.Info("Database restored to '" + backup.Filename + "'.", LogAspect.IO_Database);

                        // Set only on full success; the reload itself waits until IsWorking has
                        // been cleared.
                        refresh = true;
                    }
                    catch (Exception ex)
                    {
                        Log.Handle(ex, LogAspect.IO_Database);
                        Status = "Failed to restore database: " + ex.Message;

                        #region Roll back change

                        // originalPath exists only if the first move succeeded; if it doesn't
                        // exist nothing was moved and there is nothing to undo.
                        if (OblaRoContext.FileManager.IsFile(originalPath))
                        {
                            try
                            {
                                // Rename the current database to allow the original to be renamed to it, in
                                // case part of the process succeeded before failing
                                if (OblaRoContext.FileManager.IsFile(dbPath))
                                {
                                    // If the backup had already been moved into place, it is moved
                                    // back out to a free path near its old location, so the
                                    // original can take the database path again.
                                    backupPath = OblaRoContext.FileManager.GetFirstAvailableFilePath(backupPath);
                                    File.Move(dbPath, backupPath);
                                }

                                // Restore the original to the current database path
                                File.Move(originalPath, dbPath);

                                // Reload the case
                                await Commands.RefreshCase.Execute();

                                Log.Info("Database restore failed. Rolled back to original case database.", LogAspect.IO_Database);
                            }
                            catch (Exception ex2)
                            {
                                Log.Handle(ex2, LogAspect.IO_Database);
                                Status = "Failed to roll back database: " + ex.Message;
                            }
                        }

                        #endregion
                    }

                    // Reached after success and after a handled restore failure, but not after the
                    // early returns above, which leave progress as it was.
                    PercentComplete = 1;
                }
                catch (OperationCanceledException) { /* Ignore */ }
                catch (Exception ex)
                {
                    Status = ex.Message;
                }
                finally
                {
                    lock (SyncLock) { IsWorking = false; }
                }

                // Runs outside the try after IsWorking is cleared. The restored backup has left
                // the list's folder under its old name, and the previous database now appears as a
                // "_previous" file.
                if (refresh) LoadBackups();
            }
        }

        /// <summary>
        /// Creates a backup of the case database.
        /// </summary>
        /// <returns>Task.</returns>
        public async Task CreateBackup()
        {
            // With no case available the list is emptied, because its entries would belong to no
            // case.
            if (!this.ViewModelContext.Case.TryHold(out ICaseContext caseContext))
            {
                Backups.Clear();
                return;
            }
            using (caseContext)
            {
                lock (SyncLock)
                {
                    if (IsWorking) return;
                    IsWorking = true; // Mark "working" while the full task is processing
                }
                try
                {
                    ResetStatus();
                    Status = "Creating backup...";
    
                    #region Ask for new path
    
                    // Builds the suggested backup name from the database name plus a 14-digit
                    // local timestamp ("yyyyMMddHHmmss", year down to second), e.g. db.sqlite
                    // becomes db_ followed by those digits and ".sqlite", then moves it to a free
                    // path in the case folder.
                    string path = caseContext.CasePaths.Database;
                    string name = Path.GetFileNameWithoutExtension(path);
                    string ext = Path.GetExtension(path);
                    var now = DateTime.Now;
                    string date = now.ToString("yyyyMMddHHmmss");
                    string filename = name + "_" + date + ext;
                    path = Path.Combine(caseContext.CasePaths.CaseFolder, filename);
                    path = OblaRoContext.FileManager.GetFirstAvailableFilePath(path);
    
                    // Only the folder is kept from the suggested path; the user may change the
                    // file name but not where it goes.
                    string folder = Path.GetDirectoryName(path);
                    filename = Path.GetFileName(path);
    
                    var dialog = _textPromptModel();
                    dialog.DisplayName = "Create New Backup";
                    dialog.Prompt = "Please enter a name for the new backup:";
                    dialog.YesOkCaption = "Create Backup";
                    dialog.CancelCaption = "Cancel";
                    dialog.Value = filename;
                    
                    DialogResult dResult = await dialog.ShowDialog();
                    if (dResult != DialogResult.Yes) return;
                    filename = dialog.Value;
                    // The user's name gets ".sqlite" appended unless it already ends that way in
                    // any letter case, e.g. "weekly" becomes "weekly.sqlite" and "A.SQLITE" is
                    // kept as is.
                    if (Path.GetExtension(filename).ToLower() != ".sqlite") filename += ".sqlite";
                    path = Path.Combine(folder, filename);
                    // The free-path lookup runs again because the user's name may collide with an
                    // existing file.
                    path = OblaRoContext.FileManager.GetFirstAvailableFilePath(path);
    
                    #endregion
                    
                    Log.Info("Creating case database backup: '" + filename + "'.", LogAspect.IO_Database);
                    // The copy is read from the live database path; PercentComplete then marks the
                    // copy as half of the work and the check as the other half.
                    await OblaRoContext.FileManager.CopyFile(caseContext.CasePaths.Database, path);
                    PercentComplete = 0.5f;
    
                    Status = "Verifying backup...";
                    bool targetFound = TryGetDatabaseInfo(path, out FileDatabaseInfo newInfo, out ICaseDatabase database);
                    bool targetOk = false;
                    if (targetFound)
                    {
                        try
                        {
                            // A new backup gets a full integrity check, not the quicker record
                            // count check used when restoring.
                            DatabaseHealthInfo health = database.CheckHealth(DatabaseHealthCheckLevel.IntegrityCheck, silent: true, ExecutionStatus.None);
                            newInfo.Health = health;
                            targetOk = newInfo.Health.IsOk;
                        }
                        catch (Exception ex)
                        {
                            Log.Handle(ex, LogAspect.IO_Database);
                        }
                    }
                    if (!targetOk)
                    {
                        Status = "Failed to verify the backup.";
                        PercentComplete = 1;
                        Log.Info("Backup failed.", LogAspect.IO_Database);
                        // A copy that fails verification is deleted so it doesn't show up as a
                        // backup on the next scan. Errors while deleting are swallowed, because
                        // the failure is already reported in the status.
                        try { File.Delete(path); }
                        catch { }
                        return;
                    }
                    
                    if (targetFound)
                    {
                        // The new entry carries its health result, so it can be restored without a
                        // separate scan.
                        Backups.Add(newInfo);
                        Status = "The backup was created successfully";
                    }
                    PercentComplete = 1;
                    Log.Info("Created case database backup: '" + filename + "'.", LogAspect.IO_Database);
                }
                catch (OperationCanceledException) { /* Ignore */ }
                catch (Exception ex)
                {
                    Status = ex.Message;
                }
                finally
                {
                    lock (SyncLock) { IsWorking = false; }
                }
            }
        }

        /// <summary>
        /// Cancels an ongoing check of the backups.
        /// </summary>
        public void CancelCheck()
        {
            try
            {
                // Cancelling the operation's tokens makes the running scan throw at its next
                // ThrowIfCancellationRequested, and that exception is caught in CheckBackups.
                CheckBackupsOp?.CancelAllTokens();
                Status = "Check cancelled.";
            }
            catch (OperationCanceledException) { /* Ignore */ }
            catch (Exception ex)
            {
                Status = ex.Message;
            }
        }

        /// <summary>
        /// Checks whether the backups are valid.
        /// </summary>
        /// <returns>Task.</returns>
        public async Task CheckBackups()
        {
            // Shares the IsWorking guard with restore and create, so a scan can't start while a
            // backup file is being moved or copied.
            lock (SyncLock)
            {
                if (IsWorking) return;
                IsWorking = true; // Mark "working" while the full task is processing
            }
            try
            {
                // The token is kept in the field while it runs so leaving the view can cancel it.
                // CheckBackupsInternal receives the token's status to report progress and watch
                // for cancellation.
                using (ExecutionToken token = CheckBackupsOp.CreateToken())
                {
                    _scanBackupsToken = token;
                    await token.Run(CheckBackupsInternal);
                    _scanBackupsToken = null;
                }
            }
            catch (OperationCanceledException) { /* Ignore */ }
            catch (Exception ex)
            {
                Status = ex.Message;
            }
            finally
            {
                lock (SyncLock) { IsWorking = false; }
            }
        }

        #endregion
        #region View Methods

        /// <summary>
        /// Handle work when the view appears.
        /// </summary>
        protected override void OnViewAppeared()
        {
            base.OnViewAppeared();
            // The list is refreshed each time the view appears. This only loads file entries;
            // health is checked by CheckBackups.
            LoadBackups();
        }

        /// <summary>
        /// Handle work when the view disappears.
        /// </summary>
        protected override void OnViewDisappeared()
        {
            base.OnViewDisappeared();
            // Leaving the view stops a running scan; CheckBackups then clears IsWorking in its
            // finally.
            _scanBackupsToken?.TryCancel();
        }

        #endregion
        #region Core Methods

        /// <summary>
        /// Loads the backups for the current case.
        /// </summary>
        /// <returns>The list of backups.</returns>
        private Dictionary<FileDatabaseInfo, ICaseDatabase> LoadBackups()
        {
            // With no case available the list is cleared and an empty map returned, so callers can
            // iterate the result without special cases.
            if (!this.ViewModelContext.Case.TryHold(out ICaseContext caseContext))
            {
                Backups.Clear();
                return new Dictionary<FileDatabaseInfo, ICaseDatabase>();
            }
            using (caseContext)
            {
                string caseFolder = caseContext.CasePaths.CaseFolder;
                string ext = Path.GetExtension(caseContext.CasePaths.Database);
                string dbFilename = Path.GetFileName(caseContext.CasePaths.Database);

                // Only files with the active database's extension are candidates, e.g. ".sqlite"
                // gives the pattern "*.sqlite".
                string pattern = "*" + ext;

                // Get case files
                IEnumerable<string> files = Directory.EnumerateFiles(caseFolder, pattern);

                // Convert to database info
                var backups = new Dictionary<FileDatabaseInfo, ICaseDatabase>();
                foreach (string file in files)
                {
                    string fileFilename = Path.GetFileName(file);
                    // The active database itself is skipped, compared by file name without regard
                    // to case.
                    if (dbFilename.Equals(fileFilename, StringComparison.OrdinalIgnoreCase)) continue;
                    // Files that can't be opened as databases are left out. Each one that can be
                    // opened is kept with its open handle, so a check can run without reopening
                    // it.
                    if (TryGetDatabaseInfo(file, out FileDatabaseInfo backup, out ICaseDatabase backupDb)) backups.Add(backup, backupDb);
                }

                // Order by modified date, newest first
                var backupsOrdered = backups.Keys.OrderByDescending((b) => b.ModifiedDate)
                    .ToReadOnly();

                // SetItems replaces the whole list, so entries for files that have gone are
                // dropped.
                Backups.SetItems(backupsOrdered);
                return backups;
            }
        }

        /// <summary>
        /// Check the health of the loaded backups.
        /// </summary>
        /// <param name="status">The status.</param>
        /// <returns>Task.</returns>
        private async Task CheckBackupsInternal(IExecutionStatus status)
        {
            // The status is reset before the case check, so a run without a case leaves an empty
            // status rather than an old message.
            ResetStatus();

            if (!this.ViewModelContext.Case.TryHold(out ICaseContext caseContext))
            {
                Backups.Clear();
                return;
            }
            using (caseContext)
            {
                Status = "Checking backups...";
                IsCheckingBackups = true;
                try
                {
                    // Reloading first means the check covers files that appeared or vanished since
                    // the view opened, and the returned map supplies the open handles for the list
                    // items.
                    Dictionary<FileDatabaseInfo, ICaseDatabase> backups = LoadBackups();
                    // Loading counts as the first 10%; the remaining 90% is split evenly, e.g. 4
                    // backups give 0.225 each. With no backups the float division gives infinity,
                    // but the loop body never runs.
                    status.SetPercentComplete(0.1f, 1);
                    PercentComplete = 0.1f;

                    IReadOnlyArray<FileDatabaseInfo> backupsArray = Backups.ReadOnly;
                    float each = 0.9f / backups.Count;
                    var healthy = 0;
                    foreach (FileDatabaseInfo info in backupsArray)
                    {
                        // Listed items and map keys are the same objects set by LoadBackups, so
                        // this lookup finds each item's handle.
                        ICaseDatabase db = backups[info];
                        // Cancellation is checked once per backup, before its check starts, not
                        // while a single check runs.
                        status.ThrowIfCancellationRequested();
                        // The short await gives the caller control back before each synchronous
                        // CheckHealth call.
                        await Task.Delay(50);
                        DatabaseHealthCheckLevel levels = DatabaseHealthCheckLevel.IntegrityCheck;
                        // Marking Pending first lets the view show which backup is being checked.
                        info.Health = DatabaseHealthInfo.Pending(levels);
                        // status.ToRange(each) passes this backup's share of the progress to its
                        // check.
                        DatabaseHealthInfo health = db.CheckHealth(levels, silent: true, status.ToRange(each));
                        if (health.IsOk) healthy++;
                        info.Health = health;
                        // CanRestoreSelectedBackup depends on the health that just changed, so
                        // bindings are told to re-read it.
                        OnPropertyChanged(nameof(CanRestoreSelectedBackup));
                        PercentComplete += each;
                    }

                    // The count is put into the text, and ToQuantity with ShowQuantityAs.None only
                    // fixes singular or plural, e.g. 1 gives "Found 1 healthy backup" and 3 gives
                    // "Found 3 healthy backups".
                    Status = $"Found {healthy} healthy backup".ToQuantity(healthy, ShowQuantityAs.None) + " for the current case database.";
                    PercentComplete = 1;
                }
                finally
                {
                    // Cleared in finally so a cancelled or failed scan doesn't leave the view
                    // showing a check in progress.
                    IsCheckingBackups = false;
                }
            }
        }

        #endregion
        #region Properties

        /// <summary>
        /// Gets the available database backups.
        /// </summary>
        /// <value>The backups.</value>
        public ObservableList<FileDatabaseInfo> Backups { get; } = new ObservableList<FileDatabaseInfo>();

        /// <summary>
        /// Gets the operation for checking the backups.
        /// </summary>
        /// <value>The check backups operation.</value>
        private WorkOperation CheckBackupsOp { get; }

        /// <summary>
        /// Gets or sets the selected database backup.
        /// </summary>
        /// <value>The selected backup.</value>
        public FileDatabaseInfo SelectedBackup
        {
            get => _selectedBackup;
            set
            {
                // SetProperty returns false when the value is unchanged, and then no change
                // notices are raised. Otherwise both dependent properties are announced as well,
                // because both are computed from the selection.
                if (!Notifier.SetProperty(ref _selectedBackup, value, out _)) return;
                OnPropertyChanged(nameof(HasSelectedBackup));
                OnPropertyChanged(nameof(CanRestoreSelectedBackup));
                OnPropertyChanged(nameof(SelectedBackup));
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the backups are being checked.
        /// </summary>
        /// <value><c>true</c> if the backups are being checked; otherwise, <c>false</c>.</value>
        public bool IsCheckingBackups
        {
            get => _isCheckingBackups;
            private set
            {
                // Change notices are raised only when the value actually changes.
                if (!Notifier.SetProperty(ref _isCheckingBackups, value, out _)) return;
                OnPropertyChanged(nameof(IsCheckingBackups));
            }
        }

        /// <summary>
        /// Gets a value indicating whether the user has selected a database backup.
        /// </summary>
        /// <value><c>true</c> if there is a selected backup; otherwise, <c>false</c>.</value>
        public bool HasSelectedBackup => SelectedBackup != null;

        /// <summary>
        /// Gets a value indicating whether the user can restore the selected database backup.
        /// </summary>
        /// <value><c>true</c> if the backup can be restored; otherwise, <c>false</c>.</value>
        public bool CanRestoreSelectedBackup => SelectedBackup?.Health?.IsOk != false;

        #endregion
    }
}
