/*
 * Runs the application's lifecycle as a singleton context whose services come in lazily and
 * resolve on first access to their properties. Startup moves the private state from
 * ApplicationNotStarted to ApplicationLoading. It then validates the signatures of every
 * registered assembly path, reads the version and starts the heartbeat. Next it runs the virtual
 * hooks OnStartingUp and OnStartup in that order and finally moves to CaseNotLoaded. Shutdown
 * switches to ApplicationUnloading and runs ShutdownInternal through the main-thread dispatcher,
 * which tears services down in a fixed order and ends the process. License status messages drive
 * the activation dialog and expiry warnings, and every state change invalidates commands and
 * raises the derived busy and started flags.
 */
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
using OblaRo.IO;
using OblaRo.Licensing;
using OblaRo.Messaging;
using OblaRo.Net;
using OblaRo.Models;
using OblaRo.Settings;
using OblaRo.Threading;
using OblaRo.Utils;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Presentation;
using Timer = OblaRo.Utils.Timer;

namespace OblaRo.Services
{
    [ServiceRegistration(ServiceInstanceScope.Singleton, typeof(IOblaRoContext))]
    public class OblaRoContext : ObservableObject, IOblaRoContext
    {
        #region Constructors

        public OblaRoContext(Func<IWindowViewModel> mainModel, Lazy<IAppSettings> appSettings, Lazy<IMessenger> messenger, Lazy<IWorkList> workList,
            Lazy<ICommandManager> commandManager, Lazy<IFileManager> fileManager, Lazy<IKeyHookService> keyHookService, Lazy<ILicenseService> licenseService,
            Lazy<ILogger> logger, Lazy<ISystemInfo> systemInfo, Lazy<INavigationService> navigationService, Lazy<IPaths> paths,
            Lazy<ILicenseActivationViewModel> licenseActivationModel, Lazy<IMainThreadDispatcher> mainThreadDispatcher,
            Lazy<ISignatureValidator> signatureValidator, Lazy<ICaseProvider> caseProvider, Lazy<IHelpDirectory> help)
        {
            // Registration has to happen in constructors, before Startup validates the list;
            // derived contexts add their own assemblies the same way.
            RegisterAssembly<IOblaRoContext>();
            RegisterAssembly<OblaRoContext>();

            _signatureValidator = signatureValidator;
            _appSettings = appSettings;
            _messenger = messenger;
            _workList = workList;
            _commandManager = commandManager;
            _fileManager = fileManager;
            _keyHookService = keyHookService;
            _mainThreadDispatcher = mainThreadDispatcher;
            _paths = paths;
            _logger = logger;
            _systemInfo = systemInfo;
            _licenseService = licenseService;
            _navigationService = navigationService;
            _caseProvider = caseProvider;
            _help = help;
            // Wrapping the factory in a Lazy calls it once, on first access to MainModel, so every
            // later access gets the same instance.
            _mainModel = new Lazy<IWindowViewModel>(() => mainModel());
            _licenseActivationModel = licenseActivationModel;
            // The heartbeat is only created here; its handler is attached and the timer started in
            // Startup. DefaultHeartbeatIntervalMs is 3000.
            _heartbeat = new Timer(TimeSpan.MaxValue, TimeSpan.FromMilliseconds(DefaultHeartbeatIntervalMs));

            // Every state transition reaches HandleStateChanged, which refreshes commands and the
            // state-derived properties.
            State.Changed += HandleStateChanged;
        }

        public event EventHandler LicenseChanged;
        #endregion

        #region Methods

        public async Task Startup()
        {
            try
            {
                // Guards against a repeated or late call: when the state cannot move from
                // ApplicationNotStarted to ApplicationLoading, startup returns without doing
                // anything.
                if (!State.TrySetIf(AppState.ApplicationLoading, AppState.ApplicationNotStarted))
                    return;

                Log.Info("App pre-initialization.", LogAspect.App_Lifecycle);

                // A failed signature check throws here, before any settings or UI load; the
                // general catch below logs it and rethrows it to the caller.
                ValidateAssemblies();

                // Load the version number early, since some components need it.
                FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
                string productVersion = fileVersionInfo.FileVersion;
                Version = new Version(fileVersionInfo.ProductMajorPart, fileVersionInfo.ProductMinorPart, fileVersionInfo.ProductBuildPart);

                // Set the default settings.
                AppSettings.SetDefaults();

                Log.Info("Begin app initialization.", LogAspect.App_Lifecycle);
                AppMessenger.Notify(Properties.Resources.Notification_StartupBeginning, 0);

                // Start the timer before OnStartingUp, so that derived contexts have access to it.
                _heartbeat.IntervalElapsed += HandleHeartbeatIntervalElapsed;
                // The handler is detached again in Shutdown, while the timer itself keeps its
                // state.
                _heartbeat.Start();

                await OnStartingUp();
                await OnStartup();

                (MainModel as IMainViewModel)?.StatusBarModel.ClearNotifications();
                AppMessenger.Notify(Properties.Resources.Notification_StartupComplete);

                // Completes startup by moving from ApplicationLoading to CaseNotLoaded. If a
                // concurrent Shutdown has already switched to ApplicationUnloading, startup ends
                // quietly; any other state is treated as unexpected.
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
                // Cancellation is swallowed and only logged, so the caller's await completes
                // normally.
                Log.Info("Ending initialization due to startup cancellation.", LogAspect.App_Lifecycle);
            }
            catch (Exception ex)
            {
                // Other failures are logged without a dialog, shown as a startup-failed
                // notification and rethrown.
                Log.Handle(ex, LogAspect.App_Lifecycle, suppressDialog: true);
                AppMessenger.Notify(Properties.Resources.Notification_StartupFailed);
                Log.Info("Ending initialization due to error.", LogAspect.App_Lifecycle);

                throw;
            }
        }

        /// <summary>
        /// TrySet is unconditional, so a shutdown also overrides a startup still in progress, which
        /// Startup then notices at its final transition.
        /// </summary>
        public async Task Shutdown(bool didUserInitiateShutown = false)
        {
            // This method is safe to call more than once as many times as the user wants.

            State.TrySet(AppState.ApplicationUnloading);
            _heartbeat.IntervalElapsed -= HandleHeartbeatIntervalElapsed;

            // ShutdownInternal runs on the dispatcher's main thread, since it stops the key hook,
            // the presentation and the case.
            await MainThreadDispatcher.InvokeAsync(() => ShutdownInternal(didUserInitiateShutown));
        }

        /// <summary>
        /// Keeping the system awake is the platform's work: its context overrides this.
        /// </summary>
        public virtual IDisposable SuppressSystemSleep()
        {
            throw new PlatformNotSupportedException("This platform's context does not keep the system awake.");
        }

        /// <summary>
        /// Adds the assembly which contains the specified type to the list of tracked assemblies.
        /// The signatures of all tracked assemblies are validated at startup.
        /// </summary>
        protected void RegisterAssembly<T>()
        {
            // Tracks the assembly by its file Location, which is the form the signature validator
            // receives.
            RegisterAssembly(typeof(T).Assembly.Location);
        }

        protected void RegisterAssembly(string path)
        {
            // The list does not dedupe, so if two registered types share one assembly its path
            // appears twice.
            _assemblyPaths.Add(path);
        }

        protected virtual async Task OnStartingUp()
        {
            // The current directory becomes the parent of the folder holding this assembly; for
            // example, /opt/app/bin/OblaRo.Services.dll gives /opt/app, and later relative paths
            // resolve against it.
            Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.High;
            Environment.CurrentDirectory =
                Path.GetDirectoryName(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));

            // Create the temp folder before loading settings
            FileManager.EnsureFolder(Paths.TempFolder);

            // Load app settings.
            IAppSettings settings = AppSettings;

            // Guard records whether a debugger is attached at this moment; attaching later does
            // not change it.
            Guard.IsDebuggerAttached = Debugger.IsAttached;

            // Initialize logger.
            Log.Initialize(Logger);

            // Initialize commands.
            await CommandManager.Initialize();

            // Prefetch a few XML serializers.
            XmlUtil.PrefetchSerializers();
            

            AppMessenger.Notify(Properties.Resources.Notification_LoadingSettings, 0);

            // The preferences' feature flags apply as they load and whenever they change.
            AppSettings.General.FeatureFlagsChanged += (_, _) => Globals.SetFeatureFlags(AppSettings.General.FeatureFlags);

            // Load user settings
            await AppSettings.Load();
            Log.Info("Settings loaded.", LogAspect.App_Lifecycle);

            // Detect hardware information.
            Log.Info("Loading system info...", LogAspect.App_Lifecycle);
            // Refreshing before the diagnostics below makes PlatformName and the hardware lines
            // reflect this machine.
            await SystemInfo.Refresh();

            // Show the main window
            // If this is a dialog, don't wait for it to be closed.
            if (MainModel is IDialogViewModel)
            {
                // The dialog's task is not awaited, but HandleFaulted still observes any failure
                // from it.
                NavigationService.Show(MainModel).HandleFaulted();
            }
            else
            {
                await NavigationService.Show(MainModel);
            }


            // Print environment diagnostics.
            FileVersionInfo releaseInfo = FileVersionInfo.GetVersionInfo(typeof(Uri).Assembly.Location);
            // This is the product version of the assembly holding Uri, logged as the runtime
            // version.
            string gitCommit = releaseInfo.ProductVersion;

            Log.Info(Properties.Resources.App_Name + " " + Version, LogAspect.App_Lifecycle);
            Log.Info($"Runtime version: {gitCommit} (System.dll), {Environment.Version} (CLR)", LogAspect.App_Lifecycle);
            Log.Info($"Operating system: {SystemInfo.PlatformName}", LogAspect.App_Lifecycle);
            Log.Info($"Working directory: {Environment.CurrentDirectory}", LogAspect.App_Lifecycle);

            // Each non-empty line of the system info is logged with a two-space indent under the
            // heading.
            string[] lines = SystemInfo.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);

            Log.Info("Hardware information:", LogAspect.App_Lifecycle);

            foreach (string line in lines)
            {
                Log.Info($"  {line}", LogAspect.App_Lifecycle);
            }

            Log.Info("Binding hotkey listener...", LogAspect.App_Lifecycle);
            // The hotkey listener is bound only after the main window has been shown;
            // ShutdownInternal unbinds it first.
            KeyHookService.Bind();

            if (AppSettings.Updater.CheckForUpdatesAtLaunch && MainModel is IMainViewModel)
            {
                // The update check is fire-and-forget: startup continues at once, the command runs
                // after a two-second delay, and failures go to HandleFaulted. It only runs when
                // the main model is a full main view model.
                Task.Run(async () =>
                {
                    await Task.Delay(2000);
                    await CommandManager.Commands.CheckForUpdates.Execute();
                }).HandleFaulted();
            }

            if (Globals.HasFeature_HelpLinks_Online)
            {
                // The help configuration (the servers' status and the help topics' addresses) loads
                // once in the background. A failure is logged and leaves the help topics off.
                Task.Run(async () =>
                {
                    // The download goes to a fresh temp file, which the finally block deletes
                    // whether downloading or parsing succeeds or throws.
                    string path = Path.GetTempFileName();
                    try
                    {
                        await FileManager.DownloadFile(Properties.Resources.App_HelpConfigUri, path, 10, null);
                        HelpConfig config = new IO.Formats.JsonSerializer().DeserializeObject<HelpConfig>(File.ReadAllText(path));
                        // This is set from the background task, after startup may already have
                        // finished.
                        ServerStatus = config.ServerStatus;
                        Help.SetHelpTopics(config.Help);
                    }
                    finally
                    {
                        File.Delete(path);
                    }
                }).HandleFaulted();
            }
        }

        protected virtual async Task OnStartup()
        {
            // License validation and workspace loading run concurrently; RefreshUserWorkspaces
            // waits until both have finished.
            List<Task> tasks = new List<Task>();

            // LicenseService is null when no license service Lazy was injected, so the check is
            // skipped entirely.
            if (LicenseService != null)
            {
                Log.Info("Starting license service...", LogAspect.App_Lifecycle);
                AppMessenger.Notify(Properties.Resources.Notification_CheckingLicense, 0);
                // The handler is registered before Validate starts, so status messages raised
                // during validation are not missed.
                AppMessenger.Register<LicenseStatusChangedMessage>(this, HandleLicenseStatusChanged);
                tasks.Add(LicenseService.Validate());
            }

            tasks.Add(NavigationService.LoadUserWorkspace());

            await Task.WhenAll(tasks);
            await NavigationService.RefreshUserWorkspaces();
        }

        // This is called from within the repository exclusive write context.
        protected virtual async Task OnShuttingDown()
        {
            // Recent displays are saved first, then the workspace, then the settings.
            Presentation.SaveRecentDisplays();
            await NavigationService.SaveUserWorkspace();
            await AppSettings.Save();
        }

        /// <summary>
        /// Empty hook; it runs at the end of ShutdownInternal after OnShuttingDown, with whether
        /// the user started the shutdown.
        /// </summary>
        protected virtual void OnShutdown(bool userInitiatedShutdown)
        {

        }

        /// <summary>
        /// Empty hook, called on every heartbeat interval while the handler stays attached.
        /// </summary>
        protected virtual void OnHeartbeat()
        {

        }

        #endregion

        #region Helpers

        private async Task ShutdownInternal(bool userInitiatedShutdown)
        {
            // The watchdog closure captures this variable, so its log line names whichever step
            // was last reached when the time runs out.
            string finalStep = "closing";

            try
            {
                Log.Info("Closing application...", LogAspect.App_Lifecycle);

                if (!userInitiatedShutdown)
                {
                    Log.Warning("App was not closed by the user.", LogAspect.App_Lifecycle);
                }

                finalStep = "setting timer";

                // The watchdog is started without awaiting it: it logs after 9 seconds and calls
                // Environment.Exit one second later, 10 seconds in total, unless the process has
                // already ended.
                Task.Run(async () =>
                   {
                       await Task.Delay(9 * 1000);
                       Log.Info("Killing application (" + finalStep + ").", LogAspect.App_Lifecycle);
                       await Task.Delay(1000);
                       Environment.Exit(0);
                   }).HandleFaulted();

                Log.DebugOut("Stopping hotkey listener.");
                finalStep = "stopping keyhook";
                KeyHookService.Unbind();
                Log.DebugOut("Clearing presentation contexts.");
                finalStep = "stopping presentation";
                await Presentation.StopPresenting();
                finalStep = "clearing media";
                await Presentation.ClearAll();
                Log.DebugOut("Closing case.");
                finalStep = "closing case";
                await Case.CloseCase();
                Log.DebugOut("Cancelling remaining background operations.");
                finalStep = "cancelling background operations";
                WorkList.CancelActiveWork();
                finalStep = "performing shutdown callbacks";
                await OnShuttingDown();
                Log.Info("Closed application.", LogAspect.App_Lifecycle);
                finalStep = "final shutdown";
                OnShutdown(userInitiatedShutdown);

                // Non-user shutdowns, and any step that throws, fall through to the immediate exit
                // below.
                if (userInitiatedShutdown) //allow automatic kill after 10 seconds
                {
                    return;
                }

            }
            catch (Exception ex)
            {
                // An exception skips the remaining steps but still reaches the exit.
                Log.Handle(ex, LogAspect.App_Lifecycle);
            }

            finalStep = "runtime exit";
            Environment.Exit(0);
        }

        private async Task OnLicenseStatusChanged()
        {
            // The status is read once and used for every branch, except that the EULA check reads
            // it again.
            LicenseStatus status = LicenseService.Status;

            // The registration stays in place, so the next status message comes back here.
            if (status.State == LicenseState.Unknown)
            {
                // Indeterminate state - validation in progress, /login not yet attempted
                return;
            }
            else if (!status.IsActive())
            {
                // The activation dialog opens only if it is not already showing. The check-failed
                // notification appears first, stays during the one-second delay and the dialog,
                // and is expired when the dialog closes.
                if (!LicenseActivationModel.IsViewAttached)
                {
                    NotificationMessage startupStatusMsg = AppMessenger.Notify(Properties.Resources.Notification_LicenseCheckFailed, 0);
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
                // Unregistering makes this branch run once. Afterwards LicenseChanged is raised,
                // IsLicensed is notified and the expiry warnings are shown.
                AppMessenger.Unregister<LicenseStatusChangedMessage>(this);
                Notifier.RaiseEvent(LicenseChanged).HandleFaulted();
                OnPropertyChanged(nameof(IsLicensed));
                await ShowLicenseStatusWarnings(status);
            }
        }

        private void ValidateAssemblies()
        {
            // All registered paths are checked in one call; a false result stops startup with an
            // installation-damaged exception.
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
            // The expiry warning takes precedence; the offline warning is shown only when the
            // expiry warning does not apply, so at most one dialog appears.
            if (status.State.HasFlag(LicenseState.Flag_IsWithinExpiredWarningPeriod)
                && status.TryGetExpirationDateFriendly(out _, out DateTime expires, out _))
            {
                TimeSpan daysRemaining = expires - DateTime.Now;
                // The days are counted against local time and rounded down; for example, 3.6 days
                // left gives 3, shown as "3 days", and anything under a day gives 0.
                int numDaysRemaining = (int) Math.Floor(daysRemaining.TotalDays);

                string message = "Your license will expire on " + expires.ToShortDateString() + "." +
                                 Str.Nl2 +
                                 "You have " + "day".ToQuantity(numDaysRemaining) +
                                 " remaining before you will be required to activate with a new license." +
                                 Str.Nl2 +
                                 "Please visit " + LicenseService.PurchaseUrl + " to renew your subscription.";

                IMessageBoxViewModel warningMsg = NavigationService.CreateMessageDialog();
                warningMsg.Configure(message, "License Expires Soon");
                warningMsg.Icon = MessageBoxIcon.Warning;
                await warningMsg.ShowDialog();
            }
            else if (status.State.HasFlag(LicenseState.Flag_IsWithinOfflineWarningPeriod)
                     && status.OnlineValidationRequiredBefore is DateTime requireValidationDate)
            {
                TimeSpan remainingTime = requireValidationDate - DateTime.Now;
                // It rounds down the same way; for example, 0.5 days gives 0, which picks the
                // "immediately" message, as do past dates with their negative counts.
                int? remainingDays = (int) Math.Floor(remainingTime.TotalDays);

                string message = null;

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
                warningMsg.Configure(message, "License");
                warningMsg.Icon = MessageBoxIcon.Warning;
                await warningMsg.ShowDialog();
            }
        }

        private void HandleHeartbeatIntervalElapsed(object sender, TimerEventArgs e)
        {
            OnHeartbeat();
        }

        private Task HandleLicenseStatusChanged(object sender, LicenseStatusChangedMessage e, CancellationToken token)
        {
            // The async work is started without awaiting it, so the messenger gets a completed
            // task at once while dialogs may stay open. Faults go to HandleFaulted.
            OnLicenseStatusChanged().HandleFaulted();
            return Task.CompletedTask;
        }

        private void HandleStateChanged(object sender, EventArgs e)
        {
            // Commands are invalidated on every transition so their availability is re-evaluated.
            // The four state-derived flags are then notified.
            CommandManager.InvalidateAll();

            OnPropertyChanged(nameof(IsBusy));
            OnPropertyChanged(nameof(IsStarted));
            OnPropertyChanged(nameof(IsStartingUp));
            OnPropertyChanged(nameof(IsShuttingDown));
        }

        #endregion

        #region Fields

        private const int DefaultHeartbeatIntervalMs = 3 * 1000;

        /// <summary>
        /// Filled by RegisterAssembly and read once, by ValidateAssemblies during Startup.
        /// </summary>
        private readonly List<string> _assemblyPaths = new List<string>();

        private readonly Lazy<IWindowViewModel> _mainModel;
        private readonly Lazy<ILicenseActivationViewModel> _licenseActivationModel;
        private readonly Lazy<IAppSettings> _appSettings;
        private readonly Lazy<ICommandManager> _commandManager;
        private readonly Lazy<IFileManager> _fileManager;
        private readonly Lazy<IPaths> _paths;
        private readonly Lazy<IMessenger> _messenger;
        private readonly Lazy<IWorkList> _workList;
        private readonly Lazy<ICaseProvider> _caseProvider;
        private readonly Lazy<IHelpDirectory> _help;

        private readonly Lazy<ILogger> _logger;
        private readonly Lazy<ISystemInfo> _systemInfo;
        private readonly Lazy<IKeyHookService> _keyHookService;
        private readonly Lazy<INavigationService> _navigationService;
        private readonly Lazy<ILicenseService> _licenseService;
        private readonly Lazy<IMainThreadDispatcher> _mainThreadDispatcher;
        private readonly Lazy<ISignatureValidator> _signatureValidator;

        /// <summary>
        /// It is written only through the protected PlatformName setter.
        /// </summary>
        private string _platformName;
        private Version _version;
        private ServerStatus _serverStatus;
        private Timer _heartbeat;

        #endregion

        #region Properties
        #region Private

        private ISignatureValidator SignatureValidator => _signatureValidator.Value;

        /// <summary>
        /// Shared by Startup, Shutdown and the derived flags. Every transition raises Changed,
        /// which HandleStateChanged handles.
        /// </summary>
        private StateHolder<AppState> State { get; } =
            new StateHolder<AppState>(AppState.ApplicationNotStarted);

        protected IKeyHookService KeyHookService => _keyHookService.Value;
        protected ILicenseActivationViewModel LicenseActivationModel => _licenseActivationModel.Value;
        protected IWindowViewModel MainModel => _mainModel.Value;
        /// <summary>
        /// The null-conditional allows a null Lazy, which makes IsLicensed false and LicenseStatus
        /// the default.
        /// </summary>
        protected ILicenseService LicenseService => _licenseService?.Value;
        protected IWorkList WorkList => _workList.Value;
        protected ILogger Logger => _logger.Value;
        protected IHelpDirectory Help => _help.Value;

        /// <summary>
        /// Derived contexts can retune the heartbeat; with no timer the getter returns
        /// TimeSpan.Zero and the setter does nothing.
        /// </summary>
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

        public ICaseProvider Case => _caseProvider.Value;

        public IMessenger AppMessenger => _messenger.Value;

        public ISystemInfo SystemInfo => _systemInfo.Value;

        public string PlatformName
        {
            get => _platformName;
            protected set => Notifier.SetProperty(ref _platformName, value);
        }

        public Version Version
        {
            get => _version;
            protected set => Notifier.SetProperty(ref _version, value);
        }

        public string VersionSuffix => Globals.VersionSuffix;

        /// <summary>
        /// Unknown until the help configuration reports on the servers.
        /// </summary>
        public ServerStatus ServerStatus
        {
            get => _serverStatus;
            protected set => Notifier.SetProperty(ref _serverStatus, value);
        }

        /// <summary>
        /// The status of the licence service; without one (the Preferences Utility) the default
        /// status, of no provider and no licence.
        /// </summary>
        public LicenseStatus LicenseStatus => LicenseService?.Status ?? default;

        /// <summary>
        /// True in every state except CaseNotLoaded and CaseLoaded.
        /// </summary>
        public bool IsBusy => State.Current.EqualsAny(
            AppState.ApplicationNotStarted,
            AppState.ApplicationLoading,
            AppState.ApplicationUnloading,
            AppState.CaseLoading,
            AppState.CaseUnloading);

        /// <summary>
        /// Stays true during shutdown; only the initial state counts as not started.
        /// </summary>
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

                // Unlike LicenseStatus, this reads Status directly each time.
                return LicenseService.Status.IsActive();
            }
        }

        public IMainThreadDispatcher MainThreadDispatcher => _mainThreadDispatcher.Value;

        /// <summary>
        /// Presentation and MediaBar are taken from the navigation service on each access, not
        /// cached.
        /// </summary>
        public IPresentationContext Presentation => NavigationService.Presentation;

        public IMediaBarViewModel MediaBar => NavigationService.MediaBar;

        public IAppSettings AppSettings => _appSettings.Value;

        public IPaths Paths => _paths.Value;
        #endregion
        #endregion

        #region AppState Enum

        /// <summary>
        /// Of these states, this class itself sets only ApplicationLoading, CaseNotLoaded and
        /// ApplicationUnloading.
        /// </summary>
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
