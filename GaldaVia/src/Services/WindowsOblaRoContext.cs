/*
 * Wraps the shared WPF application context with Windows-specific behaviour: it keeps the system
 * and display awake while any caller holds a sleep suppression, and it builds custom window chrome
 * for each view. It also places the main window on screen when the main view is bound. Sleep
 * suppression is reference counted under SyncLock, and the Win32 execution-state calls are made on
 * the main thread. Window placement prefers the bounds saved in the settings, checks them against
 * the current displays, and falls back to a clamped box on the primary display.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Shell;
using OblaRo.Commands;
using OblaRo.Devices;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Licensing;
using OblaRo.Messaging;
using OblaRo.Settings;
using OblaRo.Spatial;
using OblaRo.Threading;
using OblaRo.Utils;
using OblaRo.ViewModels;
using OblaRo.Views;
using OblaRo.Views.Presentation;
using OblaRo.Windows.Win32;

namespace OblaRo.Services
{

    // Registered once as a singleton under all its context interfaces (the WPF one too, so that no
    // second WpfOblaRoContext is made), so every consumer shares one sleep-suppression counter and
    // one main window placement.
    [ServiceRegistration(ServiceInstanceScope.Singleton, typeof(IWindowsOblaRoContext), typeof(IWpfOblaRoContext), typeof(IOblaRoContext), typeof(IAppContext))]
    #pragma warning disable IDE0025 // Use expression body for property
    public class WindowsOblaRoContext : WpfOblaRoContext, IWindowsOblaRoContext
    {
        /// <summary>
        /// Passes every dependency to the base context unchanged; the only added work is setting
        /// the process-wide default text encoding.
        /// </summary>
        public WindowsOblaRoContext(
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
            Lazy<IHelpDirectory> help) : base(
                fileBrowserModel,
                mainModel,
                appSettings,
                messenger,
                workList,
                commandManager,
                fileManager,
                keyHookService,
                licenseService,
                logger,
                systemInfo,
                navigationService,
                paths, 
                splashScreenModel,
                licenseActivationModel,
                mainThreadDispatcher, 
                signatureValidator,
                caseProvider,
                help)
        {
            // ISO-8859-1 is a single-byte encoding, so every byte value 0 to 255 maps to exactly
            // one character in code that reads or writes text through Globals.DefaultEncoding.
            Globals.DefaultEncoding = Encoding.GetEncoding("ISO-8859-1");
        }

        /// <summary>
        /// Number of outstanding sleep suppressions; it is only read or changed while SyncLock is
        /// held.
        /// </summary>
        int _sleepSuppressions = 0;

        /// <summary>
        /// Reference-counted: only the 0→1 transition asks Windows to keep the system and display
        /// awake. For example, two overlapping callers raise the count to 2, and the system may
        /// sleep again only after both returned disposables have run their decrement.
        /// </summary>
        public override IDisposable SuppressSystemSleep()
        {
            var isFirst = false;
            using (TimedLocker.Lock(SyncLock))
            {
                // The transition is decided inside the lock, so two callers arriving at the same
                // time cannot both see themselves as first.
                isFirst = _sleepSuppressions == 0;
                _sleepSuppressions++;
            }

            if (isFirst)
            {
                // SetThreadExecutionState applies to the calling thread, so both the set and the
                // clear go through the main thread dispatcher and act on the same thread's state.
                MainThreadDispatcher.InvokeChecked(() =>
                {
                    Kernel32.SetThreadExecutionState(
                        Kernel32.ExecutionState.ES_CONTINUOUS |
                        Kernel32.ExecutionState.ES_SYSTEM_REQUIRED |
                        Kernel32.ExecutionState.ES_DISPLAY_REQUIRED
                    );
                }); 
            }

            // The returned object wraps the matching decrement, so each call must be paired with
            // exactly one disposal to keep the count balanced.
            return new DeferredAction(DecrementSystemSleepSuppression); 
        }

        /// <summary>
        /// Mirror of SuppressSystemSleep: it decrements under the lock and clears the execution
        /// state only when the count drops from 1 to 0.
        /// </summary>
        private void DecrementSystemSleepSuppression()
        {
            var isLast = false;
            using (TimedLocker.Lock(SyncLock))
            {
                isLast = _sleepSuppressions == 1;
                _sleepSuppressions--;
            }

            if (isLast)
            {
                MainThreadDispatcher.InvokeChecked(() =>
                {
                    // Calling with ES_CONTINUOUS alone replaces the earlier continuous request, so
                    // the system and display may idle again.
                    Kernel32.SetThreadExecutionState(Kernel32.ExecutionState.ES_CONTINUOUS);
                }); 
            }
        }
        
        /// <summary>
        /// Runs the base styling first, then always installs a fresh WindowChrome built from the
        /// view's state; only CornerRadius is kept from any chrome already attached.
        /// </summary>
        public override void SetViewStyles<TView>(TView view)
        {
            base.SetViewStyles<TView>(view);
            
            var wc = WindowChrome.GetWindowChrome(view) ?? new WindowChrome();
            var isMaximized = (view.WindowState == WindowState.Maximized);
            var isResizable = (view.ResizeMode != ResizeMode.NoResize);
            var captionHeight = 34;
            var nonClientFrameEdges = NonClientFrameEdges.Bottom;
            var glassFrameThickness = new System.Windows.Thickness(isMaximized ? 0 : 1);
            // The resize border is 4 for a normal resizable window and 0 when the window is
            // maximized or has ResizeMode.NoResize; a maximized window also gets no glass frame.
            var resizeBorderThickness = new System.Windows.Thickness((isMaximized || !isResizable) ? 0 : 4);
            
            // The main view always keeps a 4-unit resize border, even when maximized, and has a
            // taller caption of 38.
            if (view is MainView)
            {
                captionHeight = 38;
                resizeBorderThickness = new System.Windows.Thickness(4);
            }
            else if (view is PresentationDisplayView)
            {
                // Presentation display windows get no caption, no non-client edges and no resize
                // border, but their glass frame still follows the maximized rule above.
                captionHeight = 0;
                nonClientFrameEdges = NonClientFrameEdges.None;
                resizeBorderThickness = new System.Windows.Thickness(0);
            }

            wc = new WindowChrome()
            {
                UseAeroCaptionButtons = false,
                NonClientFrameEdges = nonClientFrameEdges,
                GlassFrameThickness = glassFrameThickness,
                ResizeBorderThickness = resizeBorderThickness,
                CaptionHeight = captionHeight,
                CornerRadius = wc.CornerRadius,
            };

            WindowChrome.SetWindowChrome(view, wc);
        }

        /// <summary>
        /// The initial position is applied after the base binding has run, which is where the
        /// MainView used below is expected to become available.
        /// </summary>
        protected override void BindMainView(MainView main)
        {
            base.BindMainView(main);
            SetMainViewInitialPosition();
        }

        /// <summary>
        /// Builds a default box from the primary display, prefers the saved bounds, keeps the
        /// result only if its centre lies on a connected display, then moves the window and may
        /// maximize it; any exception is logged and the window keeps its current placement.
        /// </summary>
        private void SetMainViewInitialPosition()
        {
                    try
                    {
                        // If no display is reported at all, this zero-size default is used.
                        var default_box = default(Extent);
                        var displays = WindowsDisplay.AllDisplays;
                        // Falls back to the first display when none is flagged as primary.
                        var primaryDisplay = displays.FirstOrDefault(d => d.IsPrimary) ?? displays.FirstOrDefault();
                        if (primaryDisplay != null)
                        {
                            // NOTE: 50 is hard-coded
                            var inset = new Spatial.Vector(50.0f) * primaryDisplay.DpiScale;
                            // The 50-unit inset is scaled by the display's DPI, so the margin
                            // stays about the same physical size on high-DPI screens.
                            var default_boxI = primaryDisplay.WorkingArea;
                            default_box = default_boxI.ToExtent().Inset(ref inset);

                            // clamp the size to something reasonable for the program
                            if (default_box.Width > 2560)
                            {
                                var cpt = default_box.Center;
                                // Width is clamped to 1024–2560 and height to 700–1440, each
                                // re-centred on the old centre; for example, a box 3000 wide
                                // centred at x=1500 becomes X=220 with a width of 2560.
                                default_box = new Extent(cpt.X - 1280, default_box.Y, 2560, default_box.Height);
                            }
                            else if (default_box.Width < 1024)
                            {
                                var cpt = default_box.Center;
                                default_box = new Extent(cpt.X - (1024 / 2.0f), default_box.Y, 1024, default_box.Height);
                            }

                            if (default_box.Height > 1440)
                            {
                                var cpt = default_box.Center;
                                default_box = new Extent(default_box.X, cpt.Y - (1440 / 2.0f), default_box.Width, 1440);
                            }
                            else if (default_box.Height < 700)
                            {
                                var cpt = default_box.Center;
                                default_box = new Extent(default_box.X, cpt.Y - (700 / 2.0f), default_box.Width, 700);
                            }
                        }

                        var recordedBounds = AppSettings.UserInterface.MainViewBounds;
                        var recordedFullScreen = AppSettings.UserInterface.IsMainViewFullScreen;
                        // Saved bounds win over the computed default whenever they are present.
                        var dstBox = recordedBounds ?? default_box;

                        // The variable is reused here to mark whether any display contains the
                        // target box's centre.
                        primaryDisplay = null;
                        foreach (var display in displays)
                        {
                            var wpfDisplay = display as IWpfDisplay;
                            var pixelBounds = display.PixelBounds; // virtual desktop pixel coordinates
                            var currentCpt = dstBox.Center;
                            // The centre is tested against pixel bounds in virtual desktop
                            // coordinates, so a box saved on a monitor that is now disconnected
                            // matches no display.
                            if (currentCpt.IsWithin(pixelBounds.ToExtent()))
                            {
                                // current position is within a display bounds
                                primaryDisplay = display;

                                // make sure view fits in the display's work area
                                dstBox = dstBox.Truncate(wpfDisplay.WorkingArea.ToExtent());

                                // done
                                break;
                            }
                        }

                        // use default if none use available bounds found 
                        if (primaryDisplay == null)
                        {
                            // Covers saved bounds that are now off-screen as well as the default
                            // box.
                            dstBox = default_box;
                        }
                        
                        // The float extents are truncated to integers; a zero-size result skips
                        // the move, so the window keeps its current placement.
                        var new_boxI = new ExtentI((int)dstBox.X, (int)dstBox.Y, (int)dstBox.Width, (int)dstBox.Height);
                        if (!new_boxI.IsEmpty && MainView != null)
                        {
                            MainView.MoveWindow(new_boxI);
                            // The window is maximized only when both saved bounds and the saved
                            // full-screen flag exist, so a first run without saved settings never
                            // starts maximized.
                            if (recordedBounds.HasValue && recordedFullScreen)
                            {
                                MainView.WindowState = WindowState.Maximized;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Placement problems are logged as a warning rather than thrown, so a bad
                        // saved value cannot stop the main window from opening.
                        Log.Warning(
                            $"Error occurred while setting initial window position.",
                            LogAspect.UserInterface,
                            ex.ToString()
                        );
                    }
        }
    }
	#pragma warning restore IDE0025
}
