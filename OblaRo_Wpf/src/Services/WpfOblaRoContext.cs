/*
 * WPF side of the application context, registered as one singleton that serves three interfaces.
 * OnStartingUp installs the unhandled-exception handlers, the menu-alignment override and the
 * settings and display event hooks. OnStartup then sets the render mode and starts the warm-up
 * task alongside the base startup. It then binds the main view and the timeline tab on the
 * dispatcher, and awaits the warm-up before refreshing workspaces and nudging the toolbar scale.
 * Main-view events write bounds and maximized state into settings. Display changes only set a
 * flag, which the next heartbeat turns into a delayed display refresh.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using OblaRo.Commands;
using OblaRo.Controls;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Licensing;
using OblaRo.Messaging;
using OblaRo.Settings;
using OblaRo.Spatial;
using OblaRo.Threading;
using OblaRo.ViewModels;
using OblaRo.ViewModels.MediaTrees;
using OblaRo.Views;
using SkiaSharp;
using OblaRo.Windows.Views;

namespace OblaRo.Services
{
    [ServiceRegistration(ServiceInstanceScope.Singleton, typeof(IWpfOblaRoContext), typeof(IOblaRoContext), typeof(IAppContext))]
    public class WpfOblaRoContext : OblaRoContext, IWpfOblaRoContext
    {
        private readonly Lazy<IFileBrowserViewModel> _fileBrowserModel;
        private readonly Lazy<ISplashScreenViewModel>? _splashScreenModel;
        /// <summary>
        /// Set by the display-settings handler and cleared by OnHeartbeat, so several display
        /// changes between heartbeats cause a single refresh.
        /// </summary>
        private bool _isDisplaysInvalidated;

        protected ISplashScreenViewModel? SplashScreenModel => _splashScreenModel?.Value;
        protected IFileBrowserViewModel FileBrowserModel => _fileBrowserModel.Value;

        public MainView? MainView { get; set; }

        /// <summary>
        /// Assigned in the constructor; if more than one instance is built, the last one
        /// constructed is what this returns.
        /// </summary>
        public static WpfOblaRoContext Instance { get; private set; }

        public new ICommandManager CommandManager => base.CommandManager;

        public WpfOblaRoContext(
            Lazy<IFileBrowserViewModel> fileBrowserModel,
            Func<IMainViewModel> mainModel,
            Lazy<IAppSettings> appSettings,
            Lazy<IMessenger> messenger,
            Lazy<IWorkList> workList,
            Lazy<ICommandManager> commandManager,
            Lazy<IFileManager> fileManager,
            Lazy<IKeyHookService> keyHookService,
            Lazy<ILicenseService> licenseService,
            Lazy<ILogger> logger,
            Lazy<ISystemInfo> systemInfo,
            Lazy<INavigationService> navigationService,
            Lazy<IPaths> paths,
            Lazy<ISplashScreenViewModel> splashScreenModel,
            Lazy<ILicenseActivationViewModel> licenseActivationModel,
            Lazy<IMainThreadDispatcher> mainThreadDispatcher,
            Lazy<ISignatureValidator> signatureValidator,
            Lazy<ICaseProvider> caseProvider,
            Lazy<IHelpDirectory> help)
            : base(mainModel, appSettings, messenger, workList, commandManager, fileManager, keyHookService,
                licenseService, logger, systemInfo, navigationService, paths, licenseActivationModel,
                mainThreadDispatcher, signatureValidator, caseProvider, help)
        {
            Instance = this;
            RegisterAssembly<WpfOblaRoContext>();

            _fileBrowserModel = fileBrowserModel;
            _splashScreenModel = splashScreenModel;
        }

        /// <summary>
        /// Assembly-unique implementation of SetViewStyles&lt;TView&gt; method.
        /// </summary>
        /// <param name="view"></param>
        /// <typeparam name="TView"></typeparam>
        public virtual void SetViewStyles<TView>(TView view)
            where TView : Window, IWpfWindowView
        {
        }


        /// <summary>
        /// Besides hooking the main view's size, state and location events, this registers a
        /// mouse-move class handler that covers every Window in the process. UnbindMainView does
        /// not remove that class handler.
        /// </summary>
        protected virtual void BindMainView(MainView main)
        {
            Guard.IsNotNull(main, nameof(main));

            MainView = main;
            main.SizeChanged += HandleMainViewSizeChanged;
            main.StateChanged += HandleMainViewStateChanged;
            main.LocationChanged += HandleMainViewLocationChanged;
            EventManager.RegisterClassHandler(typeof(Window), UIElement.PreviewMouseMoveEvent, new RoutedEventHandler(HandleMouseMove));
        }

        /// <summary>
        /// Clears MainView after unhooking, so later position saves see a null view and write
        /// nothing.
        /// </summary>
        protected virtual void UnbindMainView(MainView main)
        {
            Guard.IsNotNull(main, nameof(main));

            main.SizeChanged -= HandleMainViewSizeChanged;
            main.StateChanged -= HandleMainViewStateChanged;
            main.LocationChanged -= HandleMainViewLocationChanged;
            MainView = null;
        }

        protected override async Task OnStartingUp()
        {
            // Unhandled errors are logged rather than ending the program.
            Application.Current.DispatcherUnhandledException += HandleDispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += HandleAppDomainUnhandledException;

            await base.OnStartingUp();

            ResetMenuAlignment();
            AppSettings.UserInterface.HardwareAccelerationChanged += HandleSettingsHardwareAccelerationChanged;
            SubscribeSystemEvents();
        }

        protected override async Task OnStartup()
        {
            // Runs first so the software or default render mode is in place before the main window
            // renders.
            UpdateProcessRenderMode();

            // Started but not awaited here, so PDF, Skia and file-browser warm-up overlaps
            // base.OnStartup; it is awaited inside restoreUserWorkspaces.
            var startupTask = StartupHandler();

            await base.OnStartup();

            // create main-view, connect all view-models
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Dispatcher.Invoke is synchronous, so the loading window is closed and the main
                // view bound before the workspace restore below starts.
                Application.Current.Windows
                    .OfType<ILoadingWindow>()
                    .FirstOrDefault()?.Close();

                Application.Current.MainWindow = WindowHelper.FindMainWindow();

                // The main view's size, state and place are saved as they change.
                if (Application.Current.MainWindow is MainView mainView && MainView != mainView)
                {
                    BindMainView(mainView);
                }

                // The timeline scripts tab shows only with the Timelines feature, which the
                // preferences' feature flags may turn on or off.
                UpdateTimelineScriptsTabVisibility();
                // InvokeAsync moves the update onto the UI thread whatever thread raises the flag
                // change.
                AppSettings.General.FeatureFlagsChanged += (_, _) => Application.Current.Dispatcher.InvokeAsync(UpdateTimelineScriptsTabVisibility);
            });

            Func<Task> restoreUserWorkspaces = async () =>
            {
                // Workspaces are refreshed only after the warm-up finishes; an exception from
                // StartupHandler surfaces at this await.
                await startupTask;

                await NavigationService.RefreshUserWorkspaces();

                // Store the original UI scale to offset it for our temporary UI scale change operation
                var customScale = AppSettings.Presentation.ViewerToolbarSettings.UIScale;

                // Change the UI scale to force the toolbars to re-render their binding visual states,
                // this fixes a problem where the toolbar combo-boxes would always appear blank after the app starts.
                AppSettings.Presentation.ViewerToolbarSettings.UIScale = customScale * 1.001f;

                // Allow some time for the UI scale to be rendered before setting it back to the original scale
                await Task.Delay(500);

                AppSettings.Presentation.ViewerToolbarSettings.UIScale = customScale;
            };

            await restoreUserWorkspaces();
        }

        protected override async Task OnShuttingDown()
        {
            // A local copy is unbound, since UnbindMainView sets MainView to null.
            var window = MainView;

            if (window is not null)
            {
                UnbindMainView(window);
            }

            SystemEvents.DisplaySettingsChanged -= HandleSystemEventsDisplaySettingsChanged;

            await base.OnShuttingDown();
        }

        protected override void OnShutdown(bool userInitiatedShutdown)
        {
            // On a non-user shutdown this returns without logging and without calling
            // Application.Shutdown.
            if (!userInitiatedShutdown)
            {
                // Already called Application.Shutdown() due to something like a fatal error...
                return;
            }

            // Otherwise this is for normal termination (user-clicked Exit from Windows taskbar, ALT+F4, etc.)
            Log.Info("Application shutdown.");

            // Tell WPF to shutdown. This will end any calls to Application.Run() and trigger any event handlers for e.g. Application.Current.Exit
            Application.Current.Shutdown();
        }

        protected override void OnHeartbeat()
        {
            base.OnHeartbeat();

            // Nothing to do unless a display change has been flagged since the last heartbeat.
            if (!_isDisplaysInvalidated) {
                return;    
            }

            // Cleared before the refresh is scheduled, so a change arriving during the 500 ms
            // delay sets the flag again for the next heartbeat.
            _isDisplaysInvalidated = false;

            // Runs on the thread pool and is not awaited, so the heartbeat is not held up by the
            // delay or the refresh.
            Task.Run(async () => {
                await Task.Delay(500);
                SystemInfo.RefreshDisplays();
            });
        }

        /// <summary>
        /// Uses reflection to set SystemParameters' private static _menuDropAlignment to false
        /// whenever MenuDropAlignment reports true. It applies this once now and again on every
        /// SystemParameters static property change. If the field is not found, nothing is written;
        /// any exception is logged at info level.
        /// </summary>
        private static void ResetMenuAlignment()
        {
            try
            {
                var menuDropAlignmentField = typeof(SystemParameters).GetField(
                    "_menuDropAlignment", BindingFlags.NonPublic | BindingFlags.Static);

                void FixPossibleAlignment()
                {
                    if (SystemParameters.MenuDropAlignment && menuDropAlignmentField is not null)
                    {
                        menuDropAlignmentField.SetValue(null, false);
                    }
                }

                FixPossibleAlignment();

                SystemParameters.StaticPropertyChanged += (sender, e) =>
                    FixPossibleAlignment();
            }
            catch (Exception ex)
            {
                Log.Info("Failed setting menu alignment: " + ex.Message);
            }
        }

        protected virtual void UpdateProcessRenderMode()
        {
            // For example, IsHardwareAccelerationDisabled true gives SoftwareOnly; false gives
            // Default.
            RenderOptions.ProcessRenderMode = AppSettings.UserInterface.IsHardwareAccelerationDisabled ?
                RenderMode.SoftwareOnly : RenderMode.Default;
        }

        //-----------------------------------------------------------------------------
        // Name: SaveMainViewPosition
        // Object: Method - Saves the position of the main window.
        //-----------------------------------------------------------------------------
        protected virtual void SaveMainViewPosition()
        {
            try {
              // A null MainView gives default(ExtentI); bounds are written to settings only when
              // IsEmpty is false.
              var bounds = (MainView?.GetWindowBounds() ?? default(ExtentI));

              if (bounds.IsEmpty)
              {
                  return;
              }

              AppSettings.UserInterface.MainViewBounds = bounds.ToExtent();
            } catch (Exception ex) {
              Log.Handle(ex);
            }
        }

        private void SubscribeSystemEvents()
        {
            SystemEvents.DisplaySettingsChanged += HandleSystemEventsDisplaySettingsChanged;
        }

        /// <summary>
        /// Runs in order: PDF toolkit warm-up, then a 10×10 null Skia surface created and disposed
        /// at once, then an awaited file-browser reload, then default font registration with the
        /// app paths.
        /// </summary>
        private async Task StartupHandler()
        {
            Log.DebugOut("Pre-warming PDF tools...");
            NavigationService.Presentation.MediaContext.PdfToolkit.WarmUp();

            Log.DebugOut("Pre-warming Skia Graphics library...");
            using (SKSurface.CreateNull(10, 10))
            {
            }

            Log.DebugOut("Pre-fetching network drives...");
            await FileBrowserModel.Reload();

            SkiaFontManager.RegisterDefaultFonts(Paths);
        }

        private void UpdateTimelineScriptsTabVisibility()
        {
            var hasTimelines = Globals.HasFeature_Timelines;
            var timelineScriptsTab = NavigationService.MediaBar.TimelineScriptsTabModel;

            // When the tab is being hidden while open, the documents tab is opened first, so the
            // open tab is not left hidden.
            if (!hasTimelines && timelineScriptsTab.IsOpened)
            {
                NavigationService.MediaBar.DocumentsTabModel.IsOpened = true;
            }

            timelineScriptsTab.IsVisible = hasTimelines;

            // The platform view is collapsed directly as well, but only when it is a
            // FrameworkElement.
            if (timelineScriptsTab.PlatformView is FrameworkElement view)
            {
                view.Visibility = hasTimelines ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private void HandleAppDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            try {
              // Terminating exceptions are noted and then logged like any other.
              if (e.IsTerminating) {
                Log.Info("Unhandled exception is terminating the process.");
              }

              // An Exception goes to the shared handler and a string is logged as-is. Any other
              // object is logged by its ToString when that is not blank, and otherwise the event
              // args' ToString is logged.
              switch (e.ExceptionObject)
              {
                case Exception unhandledException:
                    HandleUnhandledException(unhandledException);
                    break;

                case string message:
                    Log.Error(message, LogAspect.Exception);
                    break;

                default: {
                  if (e.ExceptionObject is not null && !string.IsNullOrWhiteSpace(e.ExceptionObject.ToString())) {
                    Log.Error(e.ExceptionObject.ToString()!, LogAspect.Exception);
                    break;
                  }

                  Log.Error(e.ToString()!, LogAspect.Exception);
                  break;
                }
              }
            }
            catch (Exception ex) {
              // Failures while logging are recorded with the dialog suppressed, so this handler
              // does not raise further UI.
              Log.Handle(ex, LogAspect.Exception, suppressDialog: true);
            }
        }

        private void HandleDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            // prevents the "we're close logging you" dialog from appearing...
            e.Handled = true;
            // With Handled set to true, the dispatcher keeps running after the error is passed to
            // the shared handler.
            HandleUnhandledException(e.Exception);
        }

        private void HandleSettingsHardwareAccelerationChanged(object sender, EventArgs e)
        {
            UpdateProcessRenderMode();
        }

        private void HandleMouseMove(object sender, RoutedEventArgs e)
        {
            // The cast holds because this handler is registered only for PreviewMouseMoveEvent.
            var mouse = (MouseEventArgs) e;

            // The override cursor is cleared only on a move with neither the left nor the right
            // button held.
            if (mouse.LeftButton != MouseButtonState.Pressed &&
                mouse.RightButton != MouseButtonState.Pressed &&
                Mouse.OverrideCursor is not null)
            {
                Mouse.OverrideCursor = null;
            }
        }

        private void HandleSystemEventsDisplaySettingsChanged(object? sender, EventArgs e)
        {
            _isDisplaysInvalidated = true;
        }

        private void HandleMainViewStateChanged(object? sender, EventArgs e)
        {
            // Maximized gives true; Normal or Minimized gives false.
            AppSettings.UserInterface.IsMainViewFullScreen = MainView?.WindowState is WindowState.Maximized;
        }

        private void HandleMainViewLocationChanged(object? sender, System.EventArgs e)
        {
            SaveMainViewPosition();
        }

        private void HandleMainViewSizeChanged(object sender, SizeChangedEventArgs e)
        {
            SaveMainViewPosition();
        }

        /// <summary>
        /// Cancellations are dropped. With a debugger attached, three listed WPF exception cases
        /// are also dropped. Everything else is logged with the dialog allowed, and an exception
        /// from that logging is logged again with the dialog suppressed.
        /// </summary>
        private static void HandleUnhandledException(Exception ex)
        {
            try {
                // silly? this should make "top-level" handling easier when invoked
                // from higher-level operations like beginInvoke...
                if (ex is OperationCanceledException)
                {
                    return;
                }

                if (Guard.IsDebuggerAttached)
                {
                    // Suppress "Cannot set Visibility or call Show, ShowDialog, or WindowInteropHelper.EnsureHandle after a 
                    // Window has closed." from WPF interop crash - external issue
                    // https://connect.microsoft.com/VisualStudio/feedback/details/634731/cannot-set-visibility-or-call-show-showdialog-or-windowinteropservice-ensurehandle-after-a-window-has-closed-on-windows-7-64bit-only
                    if (ex is ResourceReferenceKeyNotFoundException ||

                        // Suppress: System.InvalidOperationException: The visual tree has been changed while dragging was in process.
                        // Could be WPF bug - unable to repro consistently
                        (ex is InvalidOperationException && ex.Message.StartsWith("The visual tree has been changed")) ||

                        // Suppress: ParameterIncorrect occurs on Windows XP on start
                        ex is Win32Exception { HResult: -2147467259, Message: "The parameter is incorrect" })
                    {
                        return;
                    }
                }

                Log.Handle(ex, LogAspect.Exception, suppressDialog: false);
            }
            catch (Exception eh) {
              Log.Handle(eh, LogAspect.Exception, suppressDialog: true);
            }
        }
    }
}
