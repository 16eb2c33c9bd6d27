/*
 * Ties the WPF main window and Windows system events into the start-up and shut-down steps
 * inherited from the base context. OnStartingUp runs base start-up first. It then forces menus to
 * drop left-aligned through reflection, applies the hardware-acceleration setting, subscribes to
 * display changes and starts a background warm-up task. BindMainView restores the window position,
 * then saves bounds and maximized state to AppSettings on every move, resize or state change.
 * Display changes only raise a flag, which the heartbeat turns into one delayed display refresh.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Linq;
using System.Windows.Input;
using System.Windows.Interop;
using Autofac;
using System.Reflection;
using System.Windows.Media;
using OblaRo.Services;
using OblaRo.Spatial;
using OblaRo.Settings;
using OblaRo.Devices;
using OblaRo.Stores;
using OblaRo.Threading;
using OblaRo.ViewModels;
using OblaRo.Views;
using OblaRo.Windows.Devices;
using OblaRo.Windows.Services;
using OblaRo.Windows.Views;
using OblaRo.Windows.Extensions;
using Microsoft.Win32;
using OblaRo.Annotation;
using OblaRo.Extensions;
using OblaRo.FileFormats;
using OblaRo.Serialization;

namespace OblaRo.Windows.Services
{      
	[ServiceRegistration(ServiceInstanceScope.Single, typeof(IWindowsOblaRoContext), typeof(IOblaRoContext), typeof(IAppContext))]
    public partial class WindowsOblaRoContext : WindowsOblaRoContextBase, IWindowsOblaRoContext
    {
        // FIELDS
        //
        private readonly Lazy<IFileBrowserViewModel> _fileBrowserModel;
        private readonly Lazy<ISplashScreenViewModel> _splashScreenModel;
        /// <summary>
        /// Set by the display-settings handler and cleared in OnHeartbeat, so a burst of change
        /// events between heartbeats yields a single refresh.
        /// </summary>
        private bool _isDisplaysInvalidated;

        // CONSTRUCTOR
        //
        public WindowsOblaRoContext(Lazy<IFileBrowserViewModel> fileBrowserModel, Func<IMainViewModel> mainModel, Lazy<IAppSettings> appSettings,
            Lazy<IMessenger> messenger, Lazy<IWorkList> workList, Lazy<ICommandManager> commandManager, Lazy<IFileManager> fileManager, Lazy<IKeyHookService> keyHookService,
            Lazy<ILicenseService> licenseService, Lazy<ILogger> logger, Lazy<ISystemInfo> systemInfo, Lazy<INavigationService> navigationService, Lazy<IPaths> paths, Lazy<ISplashScreenViewModel> splashScreenModel,
            Lazy<ILicenseActivationViewModel> licenseActivationModel, Lazy<IMainThreadDispatcher> mainThreadDispatcher, Lazy<ISignatureValidator> signatureValidator,
            Lazy<ICaseProvider> caseProvider, Lazy<IHelpDirectory> help)
            : base(mainModel, appSettings, messenger, workList, commandManager, fileManager, keyHookService, licenseService, logger, systemInfo, navigationService, paths, licenseActivationModel, mainThreadDispatcher,
                        signatureValidator, caseProvider, help)
        {
            RegisterAssembly<WindowsOblaRoContext>();
            RegisterAssembly<WindowsHelper>();

            // The Lazy wrappers are kept unresolved; each view model is created only when its
            // property below first reads Value.
            _fileBrowserModel = fileBrowserModel;
            _splashScreenModel = splashScreenModel;
        }

        // PROPERTIES
        //
        protected IWindowsNavigationService NavigationService => (IWindowsNavigationService)base.NavigationService;
        /// <summary>
        /// The null-conditional returns null when no Lazy was supplied, whereas FileBrowserModel
        /// dereferences its Lazy directly.
        /// </summary>
        protected ISplashScreenViewModel SplashScreenModel => _splashScreenModel?.Value;
        protected IFileBrowserViewModel FileBrowserModel => _fileBrowserModel.Value;
        /// <summary>
        /// Set by BindMainView and cleared by UnbindMainView; OnShuttingDown checks it for null to
        /// decide whether a window is still bound.
        /// </summary>
        public MainView MainView { get; set; }
        
        // METHODS
        //
        protected void BindMainView(MainView main)
        {
            Guard.IsNotNull(main, nameof(main));

            MainView = main;

            SetMainViewInitialPosition();

            // IMPORTANT: Wire up SizeChanged event after restoring the position
            main.SizeChanged += HandleMainViewSizeChanged;
            // Maximized state and bounds are tracked separately: the state handler writes
            // IsMainViewFullScreen, and the location and size handlers write MainViewBounds.
            main.StateChanged += HandleMainViewStateChanged;
            main.LocationChanged += HandleMainViewLocationChanged;

            // A class handler fires for every Window in the process, not only the main view, so
            // the cursor reset in HandleMouseMove applies app-wide.
            EventManager.RegisterClassHandler(typeof(Window), UIElement.PreviewMouseMoveEvent, new RoutedEventHandler(HandleMouseMove));
        }
        /// <summary>
        /// Reverses the per-window subscriptions made in BindMainView, after which later window
        /// events no longer reach the save handlers.
        /// </summary>
        protected void UnbindMainView(MainView main)
        {
            Guard.IsNotNull(main, nameof(main));

            main.SizeChanged -= HandleMainViewSizeChanged;
            main.StateChanged -= HandleMainViewStateChanged;
            main.LocationChanged -= HandleMainViewLocationChanged;
            
            MainView = null;
        }

        protected override async Task OnStartingUp()
        {
            // Base start-up completes before any of the Windows-specific setup below runs.
            await base.OnStartingUp();

            try
            {
                //--------- DISABLE MENU OVERLAY ALIGNMENT
                //
                // NOTE: This will make the menu button flip left-right right-left, which
                // breaks animation.  Use reflection to disable this.
                //
                var menuDropAlignmentField = typeof(SystemParameters).GetField("_menuDropAlignment", BindingFlags.NonPublic | BindingFlags.Static);
                // Wrapped in a local function so the same check runs once now and again on every
                // system parameter change.
                void SetMenuDropAlignment()
                {
                    // Writes only when WPF reports right-aligned drop-downs and the private field
                    // was found; a failed lookup leaves menus untouched.
                    if (SystemParameters.MenuDropAlignment && menuDropAlignmentField != null)
                    {
                        menuDropAlignmentField.SetValue(null, false);
                    }
                }
                SetMenuDropAlignment();
                // Windows can restore the system value when parameters change, so the override is
                // reapplied on each static property change.
                SystemParameters.StaticPropertyChanged += (sender, e) => SetMenuDropAlignment();
            }
            catch (Exception error)
            {
                // Failure is logged at info level and start-up continues with the system menu
                // alignment.
                Log.Info("Failed setting menu alignment: " + error.Message);
            }

            AppSettings.HardwareAccelerationChanged += HandleSettingsHardwareAccelerationChanged;
            // Invoked directly with null arguments so the stored setting takes effect at start-up,
            // before any change event fires.
            HandleSettingsHardwareAccelerationChanged(null, null);

            // Removed again in OnShuttingDown.
            SystemEvents.DisplaySettingsChanged += HandleSystemEventsDisplaySettingsChanged;

            //--------- PRE-WARM PDF RASTERIZER
            var initializePdfRasterizer = Task.Run(async () =>
            {
                Log.DebugOut("Pre-warming PDF rasterizer...", null);
                // The property is read only to trigger its creation on a thread-pool thread
                // instead of the UI thread.
                var instance = NavigationService.Presentation.MediaContext.PdfRasterizer;

                Log.DebugOut("Pre-warming Skia Graphics library...", null);
                // Creating and disposing a 10x10 null surface loads the Skia native library
                // without drawing anything.
                using (var image = SkiaSharp.SKSurface.CreateNull(10, 10))
                {
                }

                Log.DebugOut("Pre-fetching network drives...", null);
                // Awaited inside the task, so font registration on the next line starts only after
                // the reload finishes.
                await FileBrowserModel.Reload();

                SkiaFontManager.RegisterDefaultFonts(Paths);
            }).HandleFaulted();
        }
        /// <summary>
        /// Base start-up and the workspace load run concurrently; workspaces are refreshed only
        /// after both finish, and a fault in either skips the refresh.
        /// </summary>
        protected override async Task OnStartup()
        {
            //--------- LOAD WORKSPACE ASYNCHRONOUSLY
            await Task.WhenAll(base.OnStartup(), NavigationService.LoadUserWorkspace());
   

            //--------- REFRESH WORKSPACES
            await NavigationService.RefreshUserWorkspaces();
        }
        protected override async Task OnShuttingDown()
        {
            //--------- STOP EVENT HANDLING 
            if (MainView != null)
            {
                UnbindMainView(MainView);
            }

            SystemEvents.DisplaySettingsChanged -= HandleSystemEventsDisplaySettingsChanged;

            // Base shutdown runs only after the window and display handlers are detached.
            await base.OnShuttingDown();
        }
        protected override void OnHeartbeat()
        {
            base.OnHeartbeat();

            // NOTE: Must debounce since this will be called many times for different display setting changes
            if(_isDisplaysInvalidated)
            {
                // Cleared before scheduling, so later display events set it again for the next
                // heartbeat rather than being lost.
                _isDisplaysInvalidated = false;

                // NOTE: Give the system a chance to refresh the display info, since it often occurs before
                // the display is fully realized
                Task.Run(async () =>
                {
                    // For example, several display events within one heartbeat produce one
                    // refresh, about 500 ms later.
                    await Task.Delay(500);
                    SystemInfo.RefreshDisplays();
                });
            }
        }

        private void SaveMainViewPosition()
        {
            try
            {
                var bounds = MainView.GetWindowBounds();
                // An empty rectangle is not stored, so the last saved bounds stay in settings.
                if (bounds.IsEmpty) 
                {
                    return;
                }

                AppSettings.MainViewBounds = bounds.ToExtent();
            }
            catch (Exception error)
            {
                // Errors from reading bounds or writing settings go to Log.Handle instead of
                // escaping from the window event.
                Log.Handle(error);
            }
        }

        private void HandleSettingsHardwareAccelerationChanged(object sender, EventArgs e)
        {
            if (AppSettings.IsHardwareAccelerationDisabled)
            {
                // RenderOptions.ProcessRenderMode is process-wide, so the switch affects every
                // window, not only the main view.
                RenderOptions.ProcessRenderMode = RenderMode.SoftwareOnly;
            }
            else
            {
                RenderOptions.ProcessRenderMode = RenderMode.Default;
            }
        }   
        private void HandleMouseMove(object sender, RoutedEventArgs e)
        {
            // The cast holds because this handler is registered only for PreviewMouseMoveEvent,
            // whose arguments are MouseEventArgs.
            var args = (MouseEventArgs)e;

            // NOTE: We cannot handle this via mouse captures because it breaks dragging
            var isPressed = args.LeftButton == MouseButtonState.Pressed || args.RightButton == MouseButtonState.Pressed;
            // A cursor override left over from a drag is cleared on the first move with both left
            // and right buttons up; the middle button is not checked.
            if(!isPressed && Mouse.OverrideCursor != null)
            {
                Mouse.OverrideCursor = null;
            }
        }

        private void HandleSystemEventsDisplaySettingsChanged(object sender, EventArgs e)
        {
            _isDisplaysInvalidated = true;
        }
        private void HandleMainViewStateChanged(object sender, EventArgs e)
        {
            // Only Maximized counts, so both Normal and Minimized store false.
            AppSettings.IsMainViewFullScreen = MainView.WindowState == WindowState.Maximized;
        }
        private void HandleMainViewLocationChanged(object sender, EventArgs e)
        {
            // Runs on each location change, so a window drag writes settings repeatedly.
            SaveMainViewPosition();
        }
        private void HandleMainViewSizeChanged(object sender, SizeChangedEventArgs e)
        {
            SaveMainViewPosition();
        }
    }
}
