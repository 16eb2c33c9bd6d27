using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Humanizer;
using OblaRo.Commands;
using OblaRo.Dto;
using OblaRo.Extensions;
using OblaRo.Licensing;
using OblaRo.Models;
using OblaRo.Settings;
using OblaRo.Threading;
using OblaRo.Utils;
using OblaRo.ViewModels;

namespace OblaRo.Services
{
    [ServiceRegistration(ServiceInstanceScope.Singleton, typeof(IOblaRoContext))]
    public class OblaRoContext : ContextBase, IOblaRoContext
    {
        #region Constructors

        public OblaRoContext(Lazy<IAppSettings> appSettings, Lazy<IWorkQueue> workQueue, Lazy<ICommandManager> commandManager,
            Lazy<IFileManager> fileManager, Lazy<IKeyHookService> keyHookService, Lazy<ILicenseService> licenseService, Lazy<IPresentationContext> presentationContext, Lazy<ILogger> logger, Lazy<ISystemInfo> systemInfo,
            Lazy<IMediaBarViewModel> mediaBarModel, Lazy<IMediaProvider> mediaProvider, Lazy<INotificationService> notificationService,
            Lazy<INavigationService> navigationService, Lazy<IPaths> paths, Lazy<IRepository> repository, Func<IWindowViewModel> mainModel, Lazy<ILicenseActivationViewModel> licenseActivationModel,
            Lazy<IMainThreadDispatcher> mainThreadDispatcher, Lazy<ISignatureValidator> signatureValidator, Lazy<IOblaRoContext> oblaRoContext)
            : base(oblaRoContext)
        {
            RegisterAssembly<IOblaRoContext>();
            RegisterAssembly<OblaRoContext>();

            // Both operations are created on first use and share SyncLock.
            _loadCaseOp = new Lazy<IBackgroundOperation>(
                () => WorkQueue.CreateOperation("Load case", syncObject: SyncLock));

            _loadSettingsOp = new Lazy<IBackgroundOperation>(
                () => WorkQueue.CreateOperation("Load settings", syncObject: SyncLock));

            _signatureValidator = signatureValidator;
            _appSettings = appSettings;
            _workQueue = workQueue;
            _commandManager = commandManager;
            _fileManager = fileManager;
            _keyHookService = keyHookService;
            _mainThreadDispatcher = mainThreadDispatcher;
            _mediaBarModel = mediaBarModel;
            _mediaProvider = mediaProvider;
            _notificationService = notificationService;
            _repository = repository;
            _paths = paths;
            _presentation = presentationContext;
            _logger = logger;
            _systemInfo = systemInfo;
            _licenseService = licenseService;
            _navigationService = navigationService;
            _mainModel = new Lazy<IWindowViewModel>(() => mainModel());
            _licenseActivationModel = licenseActivationModel;
            // The interval comes from DefaultHeartbeatIntervalMs (3000 ms). The heartbeat handler
            // is attached in Startup and detached in Shutdown.
            _heartbeat = new Timer(TimeSpan.MaxValue, TimeSpan.FromMilliseconds(DefaultHeartbeatIntervalMs));

            State.Changed += HandleStateChanged;
        }

        public event EventHandler<ChangeEventArgs<Case>> CaseChanging;
        public event EventHandler CaseChangeCancelled;
        public event EventHandler<ChangeEventArgs<Case>> CaseChanged;
        public event EventHandler LicenseChanged;
        #endregion

        #region Methods

        public async Task OpenCase(string casePath, IExecutionStatus status)
        {
            bool wasCancelled = false;
            // Save the previous state for potential rollback on error.
            Case previous = Case;
            string message = string.Empty;

            using (BeginNotifySynchronizationScope())
            {
                try
                {
                    // A null or empty path asks the user for a folder. A null result means the
                    // dialog was dismissed and is treated as a cancellation.
                    casePath = await EnsureCasePath(casePath);
                    if (casePath == null)
                    {
                        wasCancelled = true;
                        return;
                    }

                    message =
                        StringExtensions.Format(Properties.Resources.Notification_OpeningCase, casePath);
                    Log.Info(message);
                    NotificationService.SendMessage(message);

                    Case previousCase = Case;
                    Case newCase = new Case(casePath, this);

                    if (!await ValidateCasePaths(newCase))
                    {
                        wasCancelled = true;
                        return;
                    }

                    // Cancellation is checked before the old case is closed. After this point,
                    // cancellation relies on the rollback in the finally block.
                    if (status.CancellationToken.IsCancellationRequested)
                    {
                        wasCancelled = true;
                        return;
                    }

                    ChangeEventArgs<Case> args = new ChangeEventArgs<Case>(newCase, previousCase, true);

                    // Raised synchronously so a handler can set IsCancelled before anything is
                    // closed.
                    await Notifier.RaiseEvent(CaseChanging, args, async: false);

                    if (args.IsCancelled)
                    {
                        wasCancelled = true;
                        return;
                    }

                    // Media, work queue, commands and repository are suspended while the old case
                    // closes. The state must also move from CaseNotLoaded to CaseLoading inside
                    // the scope. If another transition won, this call returns with wasCancelled
                    // still false.
                    using (await BeginCaseActivitySuspensionScope())
                    {
                        // CaseChanged is not raised here. It is raised once below with the case
                        // that was open before this call, so listeners see one transition instead
                        // of two.
                        await CloseCaseInternal(raiseCaseChanged: false);

                        if (!State.TrySetIf(AppState.CaseLoading, AppState.CaseNotLoaded))
                            return;
                    }

                    await Repository.SetCase(newCase);

                    if (status.CancellationToken.IsCancellationRequested)
                    {
                        wasCancelled = true;
                        return;
                    }

                    TrySetCase(newCase, out Case _);
                    RaiseCaseChanged(previousCase);

                    if (newCase != null)
                    {
                        await LoadAppSettings();

                        // Output folders belong to the case just closed. They are cleared after
                        // settings reload so exports and reports do not default into the previous
                        // case's folder.
                        AppSettings.ExportSettings.OutputFolderPath = null;
                        AppSettings.ReportSettings.TranscriptReportSettings.OutputFolderPath = null;
                        AppSettings.ReportSettings.DesignationReportSettings.OutputFolderPath = null;
                        AppSettings.ReportSettings.ObjectionReportSettings.OutputFolderPath = null;
                        AppSettings.ReportSettings.LegacyDesignationReportSettings.OutputFolderPath = null;
                        AppSettings.ReportSettings.LegacyTranscriptReportSettings.OutputFolderPath = null;

                    }

                    await UpdateRecentCases(casePath);

                    message = StringExtensions.Format(Properties.Resources.Notification_OpenedCase, casePath);
                    Log.Info(message);
                    NotificationService.SendMessage(message);
                }
                catch (OperationCanceledException)
                {
                    wasCancelled = true;
                    throw;
                }
                catch (DbException clex)
                {
                    wasCancelled = true;
                    await NavigationService.ShowErrorDialog(clex.Message, Properties.Resources.Case_OpenCase);

                    Log.Handle(clex);
                }
                catch (CaseLoadException clex)
                {
                    wasCancelled = true;
                    await NavigationService.ShowErrorDialog(clex.Message, Properties.Resources.Case_OpenCase);

                    Log.Info(clex.Message);
                }
                catch (Exception ex)
                {
                    wasCancelled = true;
                    await NavigationService.ShowErrorDialog(
                        StringExtensions.Format(Properties.Resources.Case_OpenCase_ErrorUnknown, ex.Message),
                        Properties.Resources.Case_OpenCase);

                    Log.Handle(ex);
                }
                finally
                {
                    // Compared against the case captured before any work, so a rollback that
                    // restores the same case does not count as a change.
                    bool wasChanged = Case != previous;

                    // Rollback order matters. The repository is pointed back at the previous case
                    // before the Case property is restored, so listeners reacting to CaseChanged
                    // see a consistent repository. Rollback failures are only logged, so the state
                    // reconciliation below still runs.
                    if (wasCancelled)
                    {
                        try
                        {
                            message = StringExtensions.Format(Properties.Resources.Notification_CaseOpenCanceled, casePath);
                            Log.Info(message);
                            NotificationService.SendMessage(message);
                            await Notifier.RaiseEvent(CaseChangeCancelled);
                            await Repository.SetCase(previous);
                            if (TrySetCase(previous, out Case replaced))
                            {
                                RaiseCaseChanged(replaced);
                            }
                        }
                        catch (Exception)
                        {
                            Log.Warning("Failed to rollback case after load failure.");
                        }
                    }

                    // Only a changed, non-null case drives the state to CaseLoaded. If the state
                    // is not CaseLoading, for example because the rollback path already moved it,
                    // the state is forced so that another case can still be opened.
                    if (wasChanged && Case != null && !State.TrySetIf(AppState.CaseLoaded, AppState.CaseLoading))
                    {
                        // If we are not currently loading, we need to force the state to CaseLoaded so that users can open another case.
                        if (!State.TrySet(AppState.CaseLoaded))
                        {
                            Guard.ThrowUnexpected(nameof(OpenCase));
                        }

                        Log.Info($"Forced case state override: {State.Current} to {AppState.CaseLoading}");
                    }
                    else if (Case == null
                        && !State.TrySetIf(AppState.CaseNotLoaded, new[] {AppState.CaseNotLoaded, AppState.CaseLoading}))
                    {
                        Guard.ThrowUnexpected(nameof(OpenCase));
                    }
                }
            }

            // Cancellation and handled errors both surface to the caller as
            // OperationCanceledException, after the error dialog and the rollback have run.
            if (wasCancelled)
                throw new OperationCanceledException();
        }

        public Task CloseCase()
        {
            return CloseCaseInternal(raiseCaseChanged: true);
        }

        public async Task LoadAppSettings(bool resetToDefaults = false)
        {
            using (IExecutionToken token = LoadSettingsOp.CreateToken(swallowException: true))
            {
                // resetToDefaults skips only the local user file. The default settings file is
                // still applied.
                bool includeUserSettings = !resetToDefaults;
                IPaths paths = OblaRoContext.Paths;

                try
                {
                    // Layering: defaults are set first, then the default settings file, then the
                    // local user file. Both files use CopyTo with overwrite: false. A file that
                    // fails to load is logged and skipped, so settings fall back to the earlier
                    // layers.
                    await token.Run(t =>
                    {
                        AppSettings.SetDefaults();

                        t.ThrowIfCancellationRequested();

                        if (OblaRoContext.FileManager.IsFile(paths.DefaultSettings))
                        {
                            try
                            {
                                AppSettingsDto dto = XmlUtil.Load<AppSettingsDto>(paths.DefaultSettings);
                                dto.CopyTo(AppSettings, overwrite: false);
                            }
                            catch (Exception ex)
                            {
                                Log.Warning("Failed to load settings.", LogAspect.Settings, ex.ToString());
                            }
                        }

                        t.ThrowIfCancellationRequested();

                        if (includeUserSettings && OblaRoContext.FileManager.IsFile(paths.LocalSettings))
                        {
                            try
                            {
                                AppSettingsDto dto = XmlUtil.Load<AppSettingsDto>(paths.LocalSettings);
                                dto.CopyTo(AppSettings, overwrite: false);
                            }
                            catch (Exception ex)
                            {
                                Log.Warning("Failed to load settings.", LogAspect.Settings, ex.ToString());
                            }
                        }

                        Globals.UIScale = AppSettings.UIScale;
                        Globals.IsFullKeyboardNavigationEnabled = AppSettings.IsFullKeyboardNavigationEnabled;
                    });
                }
                catch (OperationCanceledException)
                {

                }
            }
        }

        /// <summary>
        /// Saves settings in the background.
        /// </summary>
        public Task SaveAppSettings()
        {
            return SaveAppSettings(updateUserWorkspace: false);
        }

        public async Task Startup()
        {
            try
            {
                // Startup runs only once, from ApplicationNotStarted. Repeat calls return without
                // doing anything.
                if (!State.TrySetIf(AppState.ApplicationLoading, AppState.ApplicationNotStarted))
                    return;

                Log.Info("App pre-initialization.", LogAspect.App_Lifecycle);

                // Signatures are checked before anything else loads. A failure throws and ends
                // startup through the catch below.
                ValidateAssemblies();

                // Load the version number early, since some components need it.
                FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
                string productVersion = fileVersionInfo.FileVersion;
                Version = $"{fileVersionInfo.ProductMajorPart}.{fileVersionInfo.ProductMinorPart}.{fileVersionInfo.ProductBuildPart}";

                // Set the default settings.
                AppSettings.SetDefaults();

                Log.Info("Begin app initialization.", LogAspect.App_Lifecycle);
                NotificationService.SendMessage(Properties.Resources.Notification_StartupBeginning, 0);

                // Start the timer before OnStartingUp, so that derived contexts have access to it.
                _heartbeat.IntervalElapsed += HandleHeartbeatIntervalElapsed;

                await OnStartingUp();
                await OnStartup();

                NotificationService.ClearNotifications();
                NotificationService.SendMessage(Properties.Resources.Notification_StartupComplete);

                // If shutdown began during startup, the state is ApplicationUnloading and
                // initialization ends quietly. Any other state here is unexpected.
                if (!State.TrySetIf(AppState.CaseNotLoaded, AppState.ApplicationLoading))
                {
                    if (State.Current == AppState.ApplicationUnloading)
                    {
                        Log.Info("Ending initialization due to app shutdown.", LogAspect.App_Lifecycle);

                        return;
                    }

                    Guard.ThrowUnexpected(nameof(Startup));
                }

                Log.Info("End app initialization.", LogAspect.App_Lifecycle);
            }
            catch (TaskCanceledException)
            {
                Log.Info("Ending initialization due to startup cancellation.", LogAspect.App_Lifecycle);
            }
            catch (Exception ex)
            {
                Log.Handle(ex, LogAspect.App_Lifecycle, showNotificationPopup: false);
                NotificationService.SendMessage(Properties.Resources.Notification_StartupFailed);
                Log.Info("Ending initialization due to error.", LogAspect.App_Lifecycle);

                throw;
            }
        }

        /// <summary>
        /// State is forced to ApplicationUnloading whatever it was. This also makes a Startup still
        /// in progress end quietly when it cannot reach CaseNotLoaded.
        /// </summary>
        public async Task Shutdown(bool didUserInitiateShutown = false)
        {
            // This method is safe to call more than once as many times as the user wants.

            State.TrySet(AppState.ApplicationUnloading);
            _heartbeat.IntervalElapsed -= HandleHeartbeatIntervalElapsed;

            // The teardown runs on the main thread dispatcher.
            await MainThreadDispatcher.InvokeAsync(() => ShutdownInternal(didUserInitiateShutown));
        }

        public Task SaveUserWorkspace()
        {
            return SaveAppSettings(updateUserWorkspace: true);
        }

        public async Task LoadUserWorkspace()
        {
            string workspaceFilename = AppSettings.ActiveWorkspace?.Path;
            // A workspace filename that is not in the local folder is looked up in the app folder.
            // If it is in neither, the active workspace falls back to the default named by the
            // resource.
            string workspacePath = Path.Combine(OblaRoContext.Paths.LocalWorkspaceFolder, workspaceFilename);

            if (!FileManager.IsFile(workspacePath))
            {
                workspacePath = Path.Combine(OblaRoContext.Paths.AppWorkspaceFolder, workspaceFilename);

                if (!FileManager.IsFile(workspacePath))
                {
                    AppSettings.ActiveWorkspace =
                        new Workspace(Properties.Resources.Workspace_Filename_AnnotatePresent);
                }
            }

            await CommandManager.Commands.OpenWorkspace.Execute(AppSettings.ActiveWorkspace);
        }

        protected async Task SaveAppSettings(bool updateUserWorkspace)
        {
            // The workspace is saved first, so the settings written below record the new active
            // workspace path.
            if (updateUserWorkspace == true)
            {
                string path = OblaRoContext.Paths.UserWorkspace;
                FileManager.EnsureFolder(Path.GetDirectoryName(path));
                CommandResult result = await CommandManager.Commands.SaveWorkspace.Execute(path);
                AppSettings.ActiveWorkspace = new Workspace(path, Properties.Resources.Workspace_Recent);
            }

            // Shares the settings operation with LoadAppSettings, so a save and a load go through
            // the same background operation and sync object.
            using (IExecutionToken token = LoadSettingsOp.CreateToken(swallowException: true))
            {
                string path = OblaRoContext.Paths.LocalSettings;
                bool result = false;

                try
                {
                    await token.Run(t =>
                    {
                        XmlUtil.Save(new AppSettingsDto(AppSettings), path, OblaRoContext.FileManager);
                    });

                    result = true;
                }
                catch (OperationCanceledException)
                {

                }

                if (result)
                {
                    Log.Info($"Saved settings to '{path}'.", LogAspect.Settings);
                }
                else
                {
                    Log.Warning($"Could not save settings to '{path}'.", LogAspect.Settings);
                }
            }
        }

        protected async Task UpdateRecentCases(string casePath)
        {
            // Nothing changes when the path is already listed exactly once and is first, which
            // avoids a settings write on every reopen. Otherwise every match is removed and the
            // path is inserted at index 0. For example, [B, A, C] opened with A becomes [A, B, C].
            if (AppSettings.RecentCasePaths.Count(p => Paths.Comparer.Equals(p, casePath)) == 1 &&
                Paths.Comparer.Equals(casePath, AppSettings.RecentCasePaths.ReadOnly.FirstOrDefault()))
                return;

            AppSettings.RecentCasePaths.RemoveAll(p => Paths.Comparer.Equals(p, casePath));
            AppSettings.RecentCasePaths.Insert(0, casePath);

            await SaveAppSettings();
        }

        /// <summary>
        /// Adds the assembly which contains the specified type to the list of tracked assemblies.
        /// The signatures of all tracked assemblies are validated at startup.
        /// </summary>
        protected void RegisterAssembly<T>()
        {
            RegisterAssembly(typeof(T).Assembly.Location);
        }

        protected void RegisterAssembly(string path)
        {
            _assemblyPaths.Add(path);
        }

        protected virtual async Task OnStartingUp()
        {
            Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.High;
            // Two GetDirectoryName calls make the working directory the parent of the folder that
            // holds the executing assembly.
            Environment.CurrentDirectory =
                Path.GetDirectoryName(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));

            List<Task> tasks = new List<Task>();

            // Create the temp folder before loading settings
            FileManager.EnsureFolder(Paths.TempFolder);

            // Load app settings.
            IAppSettings settings = AppSettings;

            Guard.IsDebuggerAttached = Debugger.IsAttached;

            // Initialize logger.
            Log.Initialize(Logger);

            // Initialize commands.
            await CommandManager.Initialize();

            // Prefetch a few XML serializers.
            XmlUtil.PrefetchSerializers();
            

            NotificationService.SendMessage(Properties.Resources.Notification_LoadingSettings, 0);

            // Load user settings
            await LoadAppSettings();
            Log.Info("Settings loaded.", LogAspect.App_Lifecycle);

            // Detect hardware information.
            Log.Info("Loading system info...", LogAspect.App_Lifecycle);
            await SystemInfo.RefreshAll();

            // Show the main window
            // If this is a dialog, don't wait for it to be closed.
            if (MainModel is IDialogViewModel)
            {
                NavigationService.Show(MainModel).HandleFaulted();
            }
            else
            {
                await NavigationService.Show(MainModel);
            }


            // Print environment diagnostics.
            FileVersionInfo releaseInfo = FileVersionInfo.GetVersionInfo(typeof(Uri).Assembly.Location);
            string gitCommit = releaseInfo.ProductVersion;

            Log.Info(Properties.Resources.App_ReleaseName + " " + Version, LogAspect.App_Lifecycle);
            Log.Info($"Runtime version: {gitCommit} (System.dll), {Environment.Version} (CLR)", LogAspect.App_Lifecycle);
            Log.Info($"Operating system: {SystemInfo.PlatformName}", LogAspect.App_Lifecycle);
            Log.Info($"Working directory: {Environment.CurrentDirectory}", LogAspect.App_Lifecycle);

            string[] lines = SystemInfo.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);

            Log.Info("Hardware information:", LogAspect.App_Lifecycle);

            foreach (string line in lines)
            {
                Log.Info($"  {line}", LogAspect.App_Lifecycle);
            }

            Log.Info("Binding hotkey listener...", LogAspect.App_Lifecycle);
            KeyHookService.Bind();

            Log.Info("Starting database transaction queue...", LogAspect.App_Lifecycle);
            tasks.Add(Repository.StartTransactionQueue());

            if (AppSettings.CheckForUpdatesAtLaunch && MainModel is IMainViewModel)
            {
                // The update check starts 2 seconds after launch in the background and only
                // applies to the main view model. It is not in tasks, so startup does not wait for
                // it.
                Task.Run(async () =>
                {
                    await Task.Delay(2000);
                    await CommandManager.Commands.CheckForUpdates.Execute();
                }).HandleFaulted();
            }

            // Waits for the repository transaction queue to start.
            await Task.WhenAll(tasks);
        }

        protected virtual async Task OnStartup()
        {
            List<Task> tasks = new List<Task>();

            if (LicenseService != null)
            {
                Log.Info("Starting license service...", LogAspect.App_Lifecycle);
                NotificationService.SendMessage(Properties.Resources.Notification_CheckingLicense, 0);
                LicenseService.LicenseStatusChanged += HandleLicenseStatusChanged;
                tasks.Add(LicenseService.Validate());
            }

            // The workspace loads in parallel with license validation. Workspace lists refresh
            // only after both finish.
            tasks.Add(LoadUserWorkspace());

            await Task.WhenAll(tasks);
            await NavigationService.RefreshUserWorkspaces();
        }

        // This is called from within the repository exclusive write context.
        protected virtual Task OnShuttingDown()
        {
            Presentation.SaveRecentDisplays();
            return SaveUserWorkspace();
        }

        protected virtual void OnShutdown(bool userInitiatedShutdown)
        {

        }

        protected virtual void OnHeartbeat(TimeSpan interval)
        {

        }

        #endregion

        #region Helpers

        private async Task<string> EnsureCasePath(string casePath)
        {
            if (!string.IsNullOrEmpty(casePath))
                return casePath;

            string defaultCasePath = Paths.DefaultCaseFolderLocation;

            FileDialogResult dialogResult =
                await NavigationService.ShowOpenFolderDialog(defaultCasePath, Properties.Resources.Case_OpenCase);

            if (!dialogResult.Result)
            {
                return null;
            }

            // The folder dialog is expected to return exactly one path on success.
            Guard.AreEqual(dialogResult.Paths.Count, 1, "path count");

            return dialogResult.Paths[0];
        }

        private async Task<bool> ValidateCasePaths(Case c)
        {
            string casePath = c.FolderPath;

            if (!c.IsFolderPathValid)
            {
                // Only the first five recent entries (indexes 0 to 4) get the remove-from-recents
                // prompt, and that path returns false as a cancellation. A path that is not in
                // recents, or is lower in the list, throws CaseLoadException instead.
                if (AppSettings.RecentCasePaths.IndexOf(casePath).IsBetween(0, 4))
                {
                    IMessageBoxViewModel model = NavigationService.CreateMessageDialog();
                    string message =
                        StringExtensions.Format(Properties.Resources.Case_OpenCase_ErrorRecentCaseNotFoundDialog_Message,
                            casePath);
                    model.SetUp(message,
                        Properties.Resources.Case_OpenCase_ErrorRecentCaseNotFoundDialog_Title,
                        Properties.Resources.Case_OpenCase_ErrorRecentCaseNotFoundDialog_RemoveFromRecents,
                        Properties.Resources.Case_OpenCase_ErrorRecentCaseNotFoundDialog_DoNotRemoveFromRecents);
                    model.ImageWarningVisible = true;

                    if (await model.ShowDialog() == true)
                    {
                        AppSettings.RecentCasePaths.RemoveAll(casePath);
                        await SaveAppSettings();
                    }

                    return false;
                }

                throw new CaseLoadException(
                    StringExtensions.Format(Properties.Resources.Case_OpenCase_ErrorInvalidCasePath, casePath));
            }

            if (!c.IsRepositoryPathValid)
            {
                throw new CaseLoadException(
                    StringExtensions.Format(Properties.Resources.Case_OpenCase_ErrorInvalidRepositoryPath, casePath));
            }

            return true;
        }

        private async Task CloseCaseInternal(bool raiseCaseChanged)
        {
            // Only a loaded case can be closed. From any other state this is a no-op. The finally
            // block always returns the state to CaseNotLoaded, even if saving throws.
            if (!State.TrySetIf(AppState.CaseUnloading, AppState.CaseLoaded))
            {
                return;
            }

            try
            {
                // Settings are saved only while a case is still set, before it is cleared below.
                if (Case != null)
                {
                    await SaveAppSettings();
                }

                if (Repository.HasPendingWriteTransactions)
                {
                    Log.Info("CLosing case with pending writes", LogAspect.Case_Lifecycle);
                }

                if (TrySetCase(null, out Case previous) && raiseCaseChanged)
                {
                    RaiseCaseChanged(previous);
                }
            }
            finally
            {
                if (!State.TrySetIf(AppState.CaseNotLoaded, AppState.CaseUnloading))
                {
                    Guard.ThrowUnexpected(nameof(CloseCaseInternal));
                }
            }
        }

        /// <summary>
        /// Suspension runs media, work queue, commands, repository. The returned scope resumes them
        /// in the reverse order.
        /// </summary>
        private async Task<IDisposable> BeginCaseActivitySuspensionScope()
        {
            await MediaProvider.SuspendCaseActivity();
            await WorkQueue.SuspendCaseActivity();
            await CommandManager.SuspendCaseActivity();
            await Repository.SuspendCaseActivity();

            return new Utils.ResourceHoldingScope(() =>
            {
                Repository.ResumeCaseActivity();
                CommandManager.ResumeCaseActivity();
                WorkQueue.ResumeCaseActivity();
                MediaProvider.ResumeCaseActivity();
            });
        }

        private async Task ShutdownInternal(bool userInitiatedShutdown)
        {
            string finalStep = "closing";

            try
            {
                Log.Info("Closing application...", LogAspect.App_Lifecycle);

                if (!userInitiatedShutdown)
                {
                    Log.Warning("App was not closed by the user.", LogAspect.App_Lifecycle);
                }

                finalStep = "setting timer";

                // Watchdog: after 9 seconds the step in finalStep is logged, and after one more
                // second the process exits even if shutdown is stuck. finalStep is updated before
                // each step so the log names the step that hung.
                Task.Run(async () =>
                   {
                       await Task.Delay(9 * 1000);
                       Log.Info("Killing application (" + finalStep + ").", LogAspect.App_Lifecycle);
                       await Task.Delay(1000);
                       Environment.Exit(0);
                   }).HandleFaulted();

                Log.Debug("Stopping hotkey listener.", LogAspect.App_Lifecycle);
                finalStep = "stopping keyhook";
                KeyHookService.Unbind();
                Log.Debug("Clearing presentation contexts.", LogAspect.App_Lifecycle);
                finalStep = "stopping presentation";
                await Presentation.StopPresenting();
                finalStep = "clearing media";
                await Presentation.ClearAll();
                Log.Debug("Suspending case activity.", LogAspect.App_Lifecycle);
                finalStep = "suspending case activity";
                // The scope is deliberately not disposed. Case activity stays suspended for the
                // rest of shutdown.
                await BeginCaseActivitySuspensionScope();
                Log.Debug("Closing case.", LogAspect.App_Lifecycle);
                finalStep = "closing case";
                await CloseCase();
                // Work is cancelled only after the case is closed, so the settings save in
                // CloseCaseInternal is not cut off.
                Log.Debug("Cancelling remaining background operations.", LogAspect.App_Lifecycle);
                finalStep = "cancelling background operations";
                WorkQueue.CancelActiveWork();
                finalStep = "performing shutdown callbacks";
                await OnShuttingDown();
                finalStep = "stopping transaction queues";
                await Repository.StopTransactionQueue();
                Log.Info("Closed application.", LogAspect.App_Lifecycle);
                finalStep = "final shutdown";
                OnShutdown(userInitiatedShutdown);

                // A user-initiated shutdown returns and leaves the process to end normally, with
                // the watchdog still armed. Otherwise, or after any failure, the process exits
                // immediately.
                if (userInitiatedShutdown) //allow automatic kill after 10 seconds
                {
                    return;
                }

            }
            catch (Exception ex)
            {
                Log.Handle(ex, LogAspect.App_Lifecycle, showNotificationPopup: true);
            }

            finalStep = "runtime exit";
            Environment.Exit(0);
        }

        private bool TrySetCase(Case c, out Case previous)
        {
            // Returns false when the value does not change, so callers raise CaseChanged only for
            // a real change.
            return Notifier.SetProperty(ref _case, c, out previous);
        }

        private void RaiseCaseChanged(Case previous)
        {
            Notifier.RaiseEvent(CaseChanged, ChangeEventArgs.Create(Case, previous));
            OnPropertyChanged(nameof(IsCaseLoaded));
            OnPropertyChanged(nameof(Case));
        }

        private async Task OnLicenseStatusChanged()
        {
            LicenseStatus status = LicenseService.Status;

            // None means no result yet. Handling stays subscribed so a later status change is
            // seen.
            if (status.State == LicenseState.None)
            {
                // Indeterminate state - validation in progress, /login not yet attempted
                return;
            }
            else if (!status.IsActive())
            {
                // The activation dialog is skipped if it is already showing. The failure notice is
                // sent with 0 and expired once the dialog closes.
                if (!LicenseActivationModel.IsViewAttached)
                {
                    NotificationMessage startupStatusMsg = NotificationService.SendMessage(Properties.Resources.Notification_LicenseCheckFailed, 0);
                    await Task.Delay(1000);
                    await LicenseActivationModel.ShowDialog();
                    startupStatusMsg.Expire();
                }
            }
            else if (LicenseService.Status.State.IsEulaPending())
            {
                // EULA has not yet been accepted - continue to wait
                return;
            }
            else
            {
                // Once a license is active and the EULA is accepted, the handler unsubscribes, so
                // warnings show at most once per subscription.
                LicenseService.LicenseStatusChanged -= HandleLicenseStatusChanged;
                Notifier.RaiseEvent(LicenseChanged).HandleFaulted();
                OnPropertyChanged(nameof(IsLicensed));
                await ShowLicenseStatusWarnings(status);
            }
        }

        private void ValidateAssemblies()
        {
            bool verified = SignatureValidator.Validate(_assemblyPaths.ToArray());

            if (!verified)
            {
                throw new Exception("OblaRo cannot launch because the installation is damaged." +
                                    Str.Nl2 +
                                    "Please reinstall the application or contact OblaRo Support for assistance.");
            }
        }

        private async Task ShowLicenseStatusWarnings(LicenseStatus status)
        {
            if (status.State.HasFlag(LicenseState.ActiveExpiring)
                && status.TryGetExpirationDate(out DateTime expires))
            {
                // Whole days are rounded down. For example, an expiry 2.7 days away shows "2
                // days".
                TimeSpan daysRemaining = expires - DateTime.Now;
                int numDaysRemaining = (int) Math.Floor(daysRemaining.TotalDays);

                string message = "Your license will expire on " + expires.ToShortDateString() + "." +
                                 Str.Nl2 +
                                 "You have " + "day".ToQuantity(numDaysRemaining) +
                                 " remaining before you will be required to activate with a new license." +
                                 Str.Nl2 +
                                 "Please visit " + LicenseService.PurchaseUrl + " to renew your subscription.";

                IMessageBoxViewModel warningMsg = NavigationService.CreateMessageDialog();
                warningMsg.SetUp(message, "License Expires Soon");
                warningMsg.ImageWarningVisible = true;
                await warningMsg.ShowDialog();
            }
            else if (status.State.HasFlag(LicenseState.ActiveRequiresOnlineValidation)
                     && status.State.HasFlag(LicenseState.ActiveStale)
                     && status.OnlineValidationRequiredBefore is DateTime requireValidationDate)
            {
                TimeSpan remainingTime = requireValidationDate - DateTime.Now;
                int? remainingDays = (int) Math.Floor(remainingTime.TotalDays);

                string message = null;

                // Zero or negative remaining days, including a deadline already passed, show the
                // "verify immediately" text.
                if (remainingDays > 0)
                {
                    message = "Your license is stale and must be verified online before " +
                              requireValidationDate.ToShortDateString() + "." +
                              Str.Nl2 +
                              "Within " + "day".ToQuantity(remainingDays.Value) + ", please open OblaRo while" +
                              " connected to the internet to verify your license, to avoid having your" +
                              " license deactivated.";
                }
                else
                {
                    message = "Your license is stale and must be verified online immediately." +
                              Str.Nl2 +
                              "Please re-open OblaRo while connected to the internet to verify your license, to avoid having your" +
                              " license deactivated.";
                }

                IMessageBoxViewModel warningMsg = NavigationService.CreateMessageDialog();
                warningMsg.SetUp(message, "License");
                warningMsg.ImageWarningVisible = true;
                await warningMsg.ShowDialog();
            }
        }

        private void HandleHeartbeatIntervalElapsed(object sender, TimerEventArgs e)
        {
            OnHeartbeat(e.ActualElapsed);
        }

        private void HandleLicenseStatusChanged(object sender, EventArgs e)
        {
            OnLicenseStatusChanged().HandleFaulted();
        }

        private void HandleStateChanged(object sender, EventArgs e)
        {
            CommandManager.InvalidateAll();

            OnPropertyChanged(nameof(IsBusy));
            OnPropertyChanged(nameof(IsStarted));
            OnPropertyChanged(nameof(IsStartingUp));
            OnPropertyChanged(nameof(IsShuttingDown));
        }

        #endregion

        #region Fields

        private const int DefaultHeartbeatIntervalMs = 3 * 1000;

        private readonly List<string> _assemblyPaths = new List<string>();

        // Explicitly sync access to this field since we expose it via the public property Case.
        private Case _case;


        private readonly Lazy<IWindowViewModel> _mainModel;
        private readonly Lazy<ILicenseActivationViewModel> _licenseActivationModel;
        private readonly Lazy<IAppSettings> _appSettings;
        private readonly Lazy<ICommandManager> _commandManager;
        private readonly Lazy<IFileManager> _fileManager;
        private readonly Lazy<IRepository> _repository;
        private readonly Lazy<IPaths> _paths;

        private readonly Lazy<IPresentationContext> _presentation;

        private readonly Lazy<ILogger> _logger;
        private readonly Lazy<ISystemInfo> _systemInfo;
        private readonly Lazy<IKeyHookService> _keyHookService;
        private readonly Lazy<IMediaProvider> _mediaProvider;
        private readonly Lazy<INavigationService> _navigationService;
        private readonly Lazy<IWorkQueue> _workQueue;
        private readonly Lazy<IMediaBarViewModel> _mediaBarModel;
        private readonly Lazy<INotificationService> _notificationService;
        private readonly Lazy<ILicenseService> _licenseService;
        private readonly Lazy<IMainThreadDispatcher> _mainThreadDispatcher;
        private readonly Lazy<ISignatureValidator> _signatureValidator;

        private string _platformName;
        private string _version;
        private Timer _heartbeat;

        private readonly Lazy<IBackgroundOperation> _loadCaseOp;
        private readonly Lazy<IBackgroundOperation> _loadSettingsOp;

        #endregion

        #region Properties
        #region Private

        private ISignatureValidator SignatureValidator => _signatureValidator.Value;

        /// <summary>
        /// The state machine runs ApplicationNotStarted, ApplicationLoading, CaseNotLoaded,
        /// CaseLoading, CaseLoaded, CaseUnloading, CaseNotLoaded. ApplicationUnloading can be
        /// entered from any state. Each change invalidates commands and refreshes the busy flags.
        /// </summary>
        private StateHolder<AppState> State { get; } =
            new StateHolder<AppState>(AppState.ApplicationNotStarted);

        protected IMediaProvider MediaProvider => _mediaProvider.Value;
        protected IKeyHookService KeyHookService => _keyHookService.Value;
        protected ILicenseActivationViewModel LicenseActivationModel => _licenseActivationModel.Value;
        protected IWindowViewModel MainModel => _mainModel.Value;
        /// <summary>
        /// LicenseService may be null here. In that case IsLicensed is false and license validation
        /// is skipped at startup.
        /// </summary>
        protected ILicenseService LicenseService => _licenseService?.Value;
        protected IWorkQueue WorkQueue => _workQueue.Value;
        protected INotificationService NotificationService => _notificationService.Value;
        protected ILogger Logger => _logger.Value;
        protected ISystemInfo SystemInfo => _systemInfo.Value;
        protected IBackgroundOperation LoadCaseOp => _loadCaseOp.Value;
        protected IBackgroundOperation LoadSettingsOp => _loadSettingsOp.Value;

        protected TimeSpan HeartbeatInterval
        {
            get => _heartbeat?.Interval ?? TimeSpan.Zero;
            set
            {
                if (_heartbeat != null)
                {
                    _heartbeat.Interval = value;
                }
            }
        }

        #endregion

        #region Public

        public ICommandManager CommandManager => _commandManager.Value;

        public INavigationService NavigationService => _navigationService.Value;

        public IFileManager FileManager => _fileManager.Value;

        public User User => Repository.User;

        public Case Case => _case;

        public bool IsCaseLoaded => Case != null;

        public string PlatformName
        {
            get => _platformName;
            protected set => Notifier.SetProperty(ref _platformName, value);
        }

        public string Version
        {
            get => _version;
            protected set => Notifier.SetProperty(ref _version, value);
        }

        /// <summary>
        /// Busy covers every state except CaseNotLoaded and CaseLoaded.
        /// </summary>
        public bool IsBusy => State.Current.EqualsAny(
            AppState.ApplicationNotStarted,
            AppState.ApplicationLoading,
            AppState.ApplicationUnloading,
            AppState.CaseLoading,
            AppState.CaseUnloading);

        public bool IsStarted => State.Current != AppState.ApplicationNotStarted;

        public bool IsStartingUp => State.Current == AppState.ApplicationLoading;

        public bool IsShuttingDown => State.Current == AppState.ApplicationUnloading;

        public bool IsLicensed
        {
            get
            {
                if (LicenseService == null)
                {
                    return false;
                }

                return LicenseService.Status.IsActive();
            }
        }

        public IDispatcher MainThreadDispatcher => _mainThreadDispatcher.Value;

        public IPresentationContext Presentation => _presentation.Value;

        public IMediaBarViewModel MediaBar => _mediaBarModel.Value;

        public IRepository Repository => _repository.Value;

        public IAppSettings AppSettings => _appSettings.Value;

        public IPaths Paths => _paths.Value;
        #endregion
        #endregion

        #region AppState Enum

        private enum AppState
        {
            ApplicationNotStarted,
            ApplicationLoading,
            ApplicationUnloading,
            CaseNotLoaded,
            CaseLoading,
            CaseLoaded,
            CaseUnloading
        }
        #endregion
    }
}
