using System.IO;
using System.Printing;
using System.Printing.Interop;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Infragistics.Windows.DockManager;
using Ookii.Dialogs.Wpf;
using OblaRo.Collections;
using OblaRo.Devices;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Printing;
using OblaRo.Threading;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Diagnostics;
using OblaRo.ViewModels.Presentation;
using OblaRo.Views;
using OblaRo.Views.Presentation;
using OblaRo.Windows.Extensions;
using OblaRo.Windows.Win32;

namespace OblaRo.Services {

    /// <summary>
    /// Implementation of <see cref="IWindowsNavigationService"/> specifically for
    /// the WPF platform.
    /// </summary>
    [ServiceRegistration(ServiceInstanceScope.Global, typeof(IWindowsNavigationService), typeof(INavigationService) )]
    public class WindowsNavigationService : NavigationService, IWindowsNavigationService {

        /// <summary>
        /// Initializes a new instance of the <see cref="WindowsNavigationService"/> class.
        /// </summary>
        /// <param name="messageDialogFactory">The message dialog model factory.</param>
        /// <param name="errorDetailDialogFactory">The error detail dialog model factory.</param>
        /// <param name="editColorDialogFactory">The edit color dialog model factory.</param>
        /// <param name="mvxNavigationService">The MVX navigation service.</param>
        /// <param name="printContext">The print context.</param>
        /// <param name="mainModel">The main model.</param>
        /// <param name="mediaBarModel">The media bar model.</param>
        /// <param name="presentation">The presentation context.</param>
        /// <param name="commandManager">The command manager.</param>
        /// <param name="oblaRoContext">The OblaRo context.</param>
        public WindowsNavigationService(
            Func<IMessageBoxViewModel> messageDialogFactory,
            Func<IErrorViewModel> errorDetailDialogFactory,
            Func<IEditColorViewModel> editColorDialogFactory,
            MvvmCross.Navigation.IMvxNavigationService mvxNavigationService,
            Lazy<IPrintContext> printContext,
            Lazy<IMainViewModel> mainModel,
            Lazy<IMediaBarViewModel> mediaBarModel,
            Lazy<IPresentationContext> presentation,
            Lazy<ICommandManager> commandManager,
            Lazy<IOblaRoContext> oblaRoContext)
            : base(messageDialogFactory, errorDetailDialogFactory, editColorDialogFactory, mvxNavigationService, mainModel, mediaBarModel, presentation, commandManager, oblaRoContext) {
            _printContext = printContext;
        }
        
        private readonly Lazy<IPrintContext> _printContext;
        private string? _mostRecentLayout;

        /// <summary>
        /// Gets the print context.
        /// </summary>
        private IPrintContext PrintContext => _printContext.Value;

        #region Properties

        /// <summary>
        /// Gets the main window.
        /// </summary>
        public MainView? MainView => ( OblaRoContext as WpfOblaRoContext )?.MainView;

        /// <summary>
        /// Gets a value indicating whether a UI hardware acceleration reset is requested.
        /// </summary>
        public bool IsUIHardwareAccelerationResetRequested { get; protected set; }

        #endregion

        /// <summary>
        /// Gets a WPF <see cref="IWpfDisplay"/> associated with a specified WPF
        /// <see cref="Visual"/>.
        /// </summary>
        /// <param name="visual">The <see cref="Visual"/> to get the associated
        /// <see cref="IWpfDisplay"/> for.</param>
        /// <returns>The WPF <see cref="IWpfDisplay"/> associated with the specified WPF
        /// <see cref="Visual"/>.</returns>
        IDisplay? IWpfNavigationService.GetDisplay(Visual visual) => GetDisplay(visual);

        public IWpfDisplay? GetDisplay(Visual visual) {
            // Visuals not yet hosted in a window have no handle and produce null rather than a
            // display.
            var windowHandle = visual.GetIWin32Window()?.Handle ?? IntPtr.Zero;
            if( windowHandle == IntPtr.Zero )
                return null;

            var displays = WindowsDisplay.AllDisplays.ToReadOnly();
            // DefaultToNearest always returns a monitor, even for an off-screen window. If no
            // single display matches that handle, SingleOrDefault returns null, or throws when
            // more than one matches.
            var monitor = User32.MonitorFromWindow(windowHandle, User32.MonitorOptions.DefaultToNearest);
            return displays.SingleOrDefault(d => d.MonitorHandle == monitor);
        }

        /// <summary>
        /// Attempts to retrieve the most recent instance of the view model whose type matches
        /// <typeparamref name="TViewModel"/> and optionally passes the specified predicate.
        /// </summary>
        /// <typeparam name="TViewModel">The type of the view model.</typeparam>
        /// <param name="predicate">An optional filter condition that returned view models should
        /// pass.</param>
        /// <returns>The most recent instance of the view model, if found; otherwise, <see langword="null"/>.</returns>
        public override async Task<TViewModel?> Find<TViewModel>(Func<TViewModel, bool>? predicate = null) where TViewModel : class {
            // The focus history is checked first. Open windows are searched only when nothing
            // focused matches.
            if( TryGetLastFocused<TViewModel>(out var model, predicate) )
                return model;

            // Fallback Option #1: Look through open window DataContexts.
            return await OblaRoContext.MainThreadDispatcher.InvokeAsync(() => {
                // Window DataContexts can only be read on the UI thread, hence the dispatcher hop.
                // The first window in Application.Windows order whose view model passes the
                // predicate wins.
                foreach( var window in Application.Current.Windows.OfType<Window>() ) {
                    if( window.DataContext is TViewModel vm && ( predicate == null || predicate(vm) ) )
                        return vm;
                }

                return null;
            }, default);
        }

        /// <summary>
        /// Attempts to load a workspace layout from a specified path.
        /// </summary>
        /// <param name="path">The path to the workspace layout to load.</param>
        public override async Task<bool> TryLoadLayout(string path) {
            try {
                var dockManager = await FindDockManager();
                if( dockManager == null )
                    return false;

                // A load failure has already been rolled back inside LoadLayoutInternal and
                // rethrown here, so it is reported as false.
                await LoadLayoutInternal(path, dockManager);
            }
            catch( Exception ex ) {
                Log.Handle(ex);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Attempts to save a workspace layout to a specified path.
        /// </summary>
        /// <param name="path">The path to save the workspace layout to.</param>
        public override async Task<bool> TrySaveLayout(string path) {
            try {
                var dockManager = await FindDockManager();
                if( dockManager == null )
                    return false;

                var layoutXml = await GetLayoutXml(dockManager);
                // The file is written with the XML exactly as the dock manager produced it. Any
                // I/O exception is logged and reported as false.
                File.WriteAllText(path, layoutXml);
            }
            catch( Exception ex ) {
                Log.Handle(ex);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Shows an open folder dialog.
        /// </summary>
        /// <param name="folderPath">An optional initial folder path.</param>
        /// <param name="title">An optional custom dialog title.</param>
        /// <returns>Any folders selected by the user.</returns>
        public override async Task<FileDialogResult> ShowOpenFolderDialog(string? folderPath = null, string? title = null) {
            return await OblaRoContext.MainThreadDispatcher.InvokeAsync(() => ShowOpenFolderDialogInternal(folderPath, title));
        }

        /// <summary>
        /// Shows a save file dialog.
        /// </summary>
        /// <param name="filter">An optional file type filter.</param>
        /// <param name="folderPath">An optional initial folder or file selection.</param>
        /// <param name="title">An optional custom dialog title.</param>
        /// <returns>Any file selected by the user.</returns>
        public override async Task<FileDialogResult> ShowSaveFileDialog(IFileFilter? filter, string? folderPath = null, string? title = null) {
            return await OblaRoContext.MainThreadDispatcher.InvokeAsync(() => ShowSaveFileDialogInternal(filter, folderPath, title));
        }

        /// <summary>
        /// Shows an open file dialog.
        /// </summary>
        /// <param name="filter">An optional file type filter.</param>
        /// <param name="folderPath">An optional initial folder or file selection.</param>
        /// <param name="title">An optional custom dialog title.</param>
        /// <param name="allowMultiple">
        /// <see langword="true"/> to allow multiple files to be selected; otherwise,
        /// <see langword="false"/> to allow only one file to be selected.</param>
        /// <param name="filename">An optional filename to select.</param>
        /// <returns>Any file(s) selected by the user.</returns>
        public override async Task<FileDialogResult> ShowOpenFileDialog(IFileFilter? filter, string? folderPath = null, string? title = null, bool allowMultiple = false, string? filename = null) {
            return await OblaRoContext.MainThreadDispatcher.InvokeAsync(() => ShowOpenFileDialogInternal(filter, folderPath, title, allowMultiple, filename));
        }

        /// <summary>
        /// Configures whether view synchronization is enabled for a WPF collection.
        /// </summary>
        /// <typeparam name="T">The type of item in the collection.</typeparam>
        /// <param name="collection">The collection to acted upon.</param>
        /// <param name="isEnabled"><see langword="true"/> to enable synchronization; otherwise,
        /// <see langword="false"/> to disable it.</param>
        public override void SetViewSynchronizationEnabled<T>(IReadOnlyObservableList<T> collection, bool isEnabled) {
            collection.SetViewSynchronizationEnabled(isEnabled);
        }

        /// <summary>
        /// Refreshes all bindings of a given view.
        /// </summary>
        /// <param name="viewModel">The view model to refresh the bindings of.</param>
        /// <param name="direction">The binding update direction.</param>
        /// <returns>A <see cref="Task{TResult}"/> that completes with <see langword="true"/> when
        /// the bindings have been successfully updated; otherwise, <see langword="false"/>.</returns>
        public override async Task<bool> UpdateBindings(IViewModel viewModel, BindingUpdateDirection direction = BindingUpdateDirection.Both) {
            // None, or a view that is not a DependencyObject, means there is nothing to refresh,
            // so no dispatcher call is made.
            if( direction == BindingUpdateDirection.None || viewModel.PlatformView is not DependencyObject view )
                return false;

            await view.Dispatcher.InvokeAsync(() => {
                view.UpdateBindings(direction);
            });

            return true;
        }

        /// <summary>
        /// Refreshes all bindings of the current UI layout.
        /// </summary>
        /// <param name="direction">The binding update direction.</param>
        /// <returns>A <see cref="Task{TResult}"/> that completes with <see langword="true"/> when
        /// the bindings have been successfully updated; otherwise, <see langword="false"/>.</returns>
        public override async Task<bool> UpdateAllBindings(BindingUpdateDirection direction = BindingUpdateDirection.Both) {
            var viewModel = MainViewModel;
            if( viewModel == null )
                return false;

            return await UpdateBindings(viewModel, direction);
        }

        /// <summary>
        /// Refreshes the view.
        /// </summary>
        /// <param name="viewModel">The view model to refresh the view of.</param>
        /// <returns>A <see cref="Task{TResult}"/> that completes with <see langword="true"/> when
        /// the view has been refreshed; otherwise, <see langword="false"/>.</returns>
        public override async Task<bool> RefreshView(IViewModel viewModel) {
            var view = viewModel.PlatformView as Control;
            if( view == null )
                return false;

            await view.Dispatcher.InvokeAsync(() => {
                // Clearing every binding and reapplying the template rebuilds the visual from
                // scratch. This runs at ApplicationIdle so pending layout and input work finish
                // first.
                BindingOperations.ClearAllBindings(view);
                view.ApplyTemplate();
            }, DispatcherPriority.ApplicationIdle);

            return true;
        }

        /// <summary>
        /// Shows the Windows driver printer properties dialog.
        /// </summary>
        /// <param name="queue">Print queue for which to return the properties dialog.</param>
        /// <param name="ticket">Print ticket containing the initial print queue properties to
        /// display.</param>
        /// <param name="owner">Owner window. The dialog is always owned by the application main
        /// window.</param>
        /// <returns>The new print ticket if user clicked OK; otherwise, the original print ticket.</returns>
        public async Task<PrintTicket> ShowPrintDocumentProperties(PrintQueue queue, PrintTicket ticket, System.Windows.Window? owner = null) {
            // The handle is taken on the application dispatcher because WPF windows may only be
            // read on their own thread. The dialog is always parented to the main window; the
            // owner parameter is not used.
            var hwnd = await Application.Current.Dispatcher.InvokeAsyncChecked(() => {
                var main = WindowHelper.FindMainWindow();
                Guard.IsNotNull(main, "main");
                return new WindowInteropHelper(main).Handle;
            });

            // Print work runs on the print context's dispatcher rather than the UI thread, since
            // print system objects are bound to the thread that created them.
            await PrintContext.Dispatcher.InvokeAsyncChecked(() => {
                var converter = new PrintTicketConverter(queue.Name, queue.ClientPrintSchemaVersion);
                var devMode = converter.ConvertPrintTicketToDevMode(ticket, BaseDevModeType.UserDefault);
                // The DEVMODE bytes are pinned so the native printer driver sees a fixed address;
                // the handle is freed in the finally block whatever the dialog result.
                var handle = GCHandle.Alloc(devMode, GCHandleType.Pinned);

                try {
                    var ptrDevMode = handle.AddrOfPinnedObject();
                    // In copies the passed DEVMODE into the dialog, Prompt shows the driver's
                    // settings UI, and Out writes the result back; dropping Out would leave the
                    // original ticket unchanged even after OK.
                    var mode = Winspool.fMode.In | Winspool.fMode.Prompt | Winspool.fMode.Out;

                    // DocumentProperties reads the initial settings from the pinned DEVMODE and
                    // writes the user's edits back into the same buffer, so one pointer serves as
                    // both input and output. The buffer must stay pinned until the call returns,
                    // or the garbage collector could move the array while native code writes to
                    // it.
                    var result = Winspool.DocumentProperties(hwnd, IntPtr.Zero, queue.Name, ptrDevMode, ptrDevMode, mode);

                    // Cancel or an error both leave the original ticket in place, so the caller
                    // gets back the same ticket it passed in.
                    if( result != WinUser.IDOK )
                        return false;

                    // The ticket is replaced only after OK, from the DEVMODE the driver edited in
                    // place.
                    ticket = converter.ConvertDevModeToPrintTicket(devMode);
                }
                finally {
                    handle.Free();
                }

                return true;
            });

            return ticket;
        }

        /// <summary>
        /// Resets hardware acceleration on the UI. This may be required eg. if the UI starts
        /// glitching, drawing artifacts, or flashing due to driver issues.
        /// </summary>
        /// <param name="msDelay">How long to delay before and after the reset, in ms.</param>
        /// <returns>A <see cref="Task"/> object representing the UI thread operation.</returns>
        public Task ResetUIHardwareAcceleration(int msDelay = 3000) {
            // The delays run as awaits on the main thread's dispatcher, which keeps the UI
            // responsive between steps. The work starts only after msDelay has passed. Example:
            // with the focus handler's 200, the switch happens 200 ms after activation, and the
            // default 3000 waits 3 s.
            return OblaRoContext.MainThreadDispatcher.InvokeAsync(async () => {
                try {
                    // The request flag is cleared before the delay, so a request raised during the
                    // wait marks a new reset as needed.
                    IsUIHardwareAccelerationResetRequested = false;
                    await Task.Delay(msDelay);
                    // Switching the whole process to software rendering and back after 100 ms
                    // forces WPF to rebuild its hardware render targets. This is the actual reset.
                    RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;
                    await Task.Delay(100);
                    RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.Default;
                    Log.Info("Reset hardware acceleration.", LogAspect.Rendering);
                }
                catch( Exception ex ) {
                    // Failures are only logged as warnings; the returned task still completes
                    // normally.
                    Log.Warning("Error occurred during hardware acceleration auto-reset.", LogAspect.Rendering, details: ex.ToString());
                }
            });
        }

        /// <summary>
        /// Invoked after the application is activated, ie. returns to the foreground.
        /// </summary>
        protected override void OnApplicationFocused() {
            base.OnApplicationFocused();

            // The reset is skipped while the timeline is playing, so switching rendering does not
            // interrupt playback. The call is not awaited, so focus handling continues right away.
            if( OblaRoContext.AppSettings.UserInterface.ResetUIHardwareAccelerationOnAppFocus &&
               !Presentation.PresentationContent.Timeline.IsPlaying )
                ResetUIHardwareAcceleration(200);
        }

        /// <summary>
        /// Invoked before the application is activated, ie. returns to the foreground. This method
        /// is considered a "prefilter" for <see cref="OnApplicationFocused"/>: this method is
        /// guaranteed not to execute any code if the application was already activated when
        /// invoked.
        /// </summary>
        /// <returns>A <see cref="Task{TResult}"/> whose result will be <see langword="true"/> if
        /// the application was already activated, ie. there is no point in invoking
        /// <see cref="OnApplicationFocused"/>; otherwise, <see langword="false"/>, and
        /// <see cref="OnApplicationFocused"/> will be called.</returns>
        protected override Task<bool> CheckApplicationFocused() {
            // Any active window counts as focused; this runs on the UI dispatcher because
            // Window.IsActive may only be read there.
            return Application.Current.Dispatcher.InvokeAsync(() => Application.Current.Windows.OfType<Window>().Any(w => w.IsActive)).Task;
        }

        /// <summary>
        /// Invoked when the operating system has requested that a focus change be made to a
        /// specified view model's view.
        /// </summary>
        /// <param name="viewModel">The <see cref="IViewModel">view model</see> whose view is
        /// requesting to gain focus.</param>
        /// <returns>
        /// <see langword="true"/> if the change is accepted by <see cref="INavigationService" />;
        /// otherwise, <see langword="false"/> to deny the change.
        /// </returns>
        protected override bool OnFocusRequested(IViewModel viewModel) {
            if( viewModel.PlatformView is PresentationDisplayView presentationView ) {

                // A presentation display is a separate window, so it is activated on its own
                // dispatcher. Activate is skipped when the window is already active, which avoids
                // re-raising activation events.
                presentationView.Dispatcher.InvokeChecked(() => {
                    if( !presentationView.IsActive )
                        presentationView.Activate();
                }, DispatcherPriority.Normal);
            }
            else if( viewModel is IViewerViewModel && viewModel.PlatformView is FrameworkElement element )
                Keyboard.Focus(element);

            return base.OnFocusRequested(viewModel);
        }

        /// <summary>
        /// Shows an open folder dialog.
        /// </summary>
        /// <returns>Any folders selected by the user.</returns>
        private FileDialogResult ShowOpenFolderDialogInternal(string? folderPath, string? title) {
            var dialog = new VistaFolderBrowserDialog();

            if( folderPath != null && Directory.Exists(folderPath) )
                dialog.SelectedPath = folderPath;

            if( title != null ) {
                dialog.Description = title;
                dialog.UseDescriptionForTitle = true;
            }

            var owner = FindOwnerWindow();
            var result = dialog.ShowDialog(owner);

            if( result != true )
                return new FileDialogResult(false);

            var folder = dialog.SelectedPath;
            // Null entries are filtered out, so a missing selected path yields an empty list with
            // a true result.
            return new FileDialogResult(true, folder.AsReadOnlyArrayOfWhereNotNull());
        }

        /// <summary>
        /// Shows a save file dialog.
        /// </summary>
        /// <returns>Any file selected by the user.</returns>
        private FileDialogResult ShowSaveFileDialogInternal(IFileFilter? filter, string? folderPath, string? title) {
            var dialog = new VistaSaveFileDialog();

            if( folderPath != null ) {
                if( Directory.Exists(folderPath) ) {
                    // A relative ".\" or "./" prefix is resolved against the current directory,
                    // since the native dialog needs an absolute location. Example: ".\out" with
                    // current directory C:\app becomes C:\app\out.
                    if( folderPath.StartsWith(".\\") || folderPath.StartsWith(".//") )
                        folderPath = Path.Combine(Environment.CurrentDirectory, folderPath.Substring(2));

                    // The trailing separator makes the dialog treat the value as a folder to open
                    // in, not as a file name to prefill.
                    folderPath = PathHelper.EnsureTrailingSeparator(folderPath);
                }

                // A path that is not an existing directory is passed through unchanged as a
                // suggested file name.
                dialog.FileName = folderPath;
            }

            if( filter != null ) {
                dialog.Filter = filter.ToString();

                if( filter.HasDefaultExtension ) {
                    dialog.AddExtension = true;
                    dialog.DefaultExt = filter.DefaultExtension;
                }
            }

            if( title != null )
                dialog.Title = title;

            var owner = FindOwnerWindow();
            var result = dialog.ShowDialog(owner);

            if( result != true )
                return new FileDialogResult(false);

            var file = dialog.FileName;
            return new FileDialogResult(true, file.AsReadOnlyArrayOfWhereNotNull());
        }

        /// <summary>
        /// Shows an open file dialog.
        /// </summary>
        /// <returns>Any file(s) selected by the user.</returns>
        private FileDialogResult ShowOpenFileDialogInternal(IFileFilter? filter, string? folderPath, string? title, bool allowMultiple, string? filename) {
            var dialog = new VistaOpenFileDialog();

            // A file name is combined with the folder only when that folder exists. Otherwise the
            // file name is used alone, and a missing folder is ignored.
            if( folderPath != null && Directory.Exists(folderPath) ) {
                if( filename != null )
                    dialog.FileName = Path.Combine(folderPath, filename);
                else {
                    folderPath = PathHelper.EnsureTrailingSeparator(folderPath);
                    dialog.FileName = folderPath;
                }
            }
            else if( filename != null )
                dialog.FileName = filename;

            if( filter != null ) {
                dialog.Filter = filter.ToString();

                if( filter.HasDefaultExtension ) {
                    dialog.AddExtension = true;
                    dialog.DefaultExt = filter.DefaultExtension;
                }
            }

            if( title != null )
                dialog.Title = title;

            dialog.Multiselect = allowMultiple;

            var owner = FindOwnerWindow();
            var result = dialog.ShowDialog(owner);

            if( result != true )
                return new FileDialogResult(false);

            // In multiselect mode FileNames is returned as is; it can hold several paths.
            if( allowMultiple )
                return new FileDialogResult(true, dialog.FileNames.AsReadOnlyArray());

            var file = dialog.FileName;
            return new FileDialogResult(true, file.AsReadOnlyArrayOfWhereNotNull());
        }

        /// <summary>
        /// Gets the XML string for the current layout in a specified dock manager.
        /// </summary>
        /// <param name="dockManager">The dock manager.</param>
        private async Task<string> GetLayoutXml(XamDockManager dockManager) {
            return await dockManager.Dispatcher.InvokeAsyncChecked(() => {
                var layoutXml = dockManager.SaveLayout();
                // Every save also refreshes the rollback snapshot, so a later failed load returns
                // to the most recently saved state.
                _mostRecentLayout = layoutXml;
                return layoutXml;
            });
        }

        /// <summary>
        /// Loads a Infragistics-generated XML layout file at a specified path into a
        /// <see cref="XamDockManager"/>, replacing the current layout.
        /// </summary>
        /// <param name="path">The path to load the workspace layout from.</param>
        /// <param name="dockManager">The dock manager to load the layout into.</param>
        private async Task LoadLayoutInternal(string path, XamDockManager dockManager) {
            // The first load captures the current layout before it is replaced, so a failed load
            // has something to roll back to. After a save, this holds the XML that was last saved.
            if( _mostRecentLayout == null ) {
                var xml = await GetLayoutXml(dockManager);
                _mostRecentLayout = xml;
            }

            // The file is read on a worker thread so disk I/O does not block the dock manager's
            // dispatcher. Only the layout load itself runs on the UI thread.
            var layoutXml = await Task.Run(() => File.ReadAllText(path));
            await dockManager.Dispatcher.InvokeAsyncChecked(() => {
                LoadLayoutXmlInternal(layoutXml, true, true, dockManager);
            });
        }

        /// <summary>
        /// Loads a Infragistics-generated XML layout into a <see cref="XamDockManager"/>,
        /// replacing the current layout; optionally performs rollback on failure.
        /// </summary>
        /// <param name="layoutXml">The layout XML to load into the dock manager.</param>
        /// <param name="rollbackOnFailure"><see langword="true"/> to attempt to rollback to the most
        /// recent layout (or last active workspace) on failure; otherwise,
        /// <see langword="false"/>.</param>
        /// <param name="throwOnFailure"><see langword="true"/> to throw on failure; otherwise,
        /// <see langword="false"/>.</param>
        /// <param name="dockManager">The dock manager to load the layout into.</param>
        private void LoadLayoutXmlInternal(string layoutXml, bool rollbackOnFailure, bool throwOnFailure, XamDockManager dockManager) {
            var activeWorkspace = OblaRoContext.AppSettings.UserInterface.ActiveWorkspace;
            // The rollback target is taken before the load starts. With no captured XML it falls
            // back to the active workspace path, which is passed to LoadLayout as if it were XML.
            var mostRecentLayout = _mostRecentLayout ?? activeWorkspace?.Path;

            try {
                var panes = dockManager.Panes.ToReadOnly();
                var allPanes = dockManager.FindVisualChildren<SplitPane>(null).ToReadOnly();
                var contentPanes = dockManager.FindVisualChildren<ContentPane>(null).ToReadOnly();

                // Open content panes are closed through their command before the pane collection
                // is cleared, so each pane goes through its normal close handling rather than just
                // being detached.
                foreach( var contentPane in contentPanes )
                    contentPane.ExecuteCommand(ContentPaneCommands.Close);

                // The old pane tree is cleared before LoadLayout, which replaces the current
                // layout.
                dockManager.Panes.Clear();
                dockManager.LoadLayout(layoutXml);
            }
            catch( Exception ex ) {
                Log.Handle(ex);

                // The rollback call passes false for both flags, so it neither retries nor throws;
                // a failing rollback is logged and recursion stops after one level. The original
                // exception is then rethrown when throwOnFailure is set.
                if( rollbackOnFailure )
                    LoadLayoutXmlInternal(mostRecentLayout!, false, false, dockManager);
                if( throwOnFailure )
                    throw;
            }
        }

        /// <summary>
        /// Finds a <see cref="Window">window object</see> that owns a specified view model. If no
        /// view model is specified, the most recently focused view model is used.
        /// </summary>
        /// <param name="vm">The view model to find the window of.</param>
        private Window? FindOwnerWindow(IViewModel? vm = null) {
            // Without an explicit view model, the most recently focused one decides the owner.
            // With an empty history the owner is null.
            var target = vm ?? FocusHistory.ReadOnly.LastOrDefault();
            return target?.FindWindow();
        }

        /// <summary>
        /// Finds the first <see cref="XamDockManager"/> in the main window of the application.
        /// </summary>
        private static async Task<XamDockManager?> FindDockManager() {
            return await Application.Current.Dispatcher.InvokeAsync(() => {
                var mainWindow = WindowHelper.FindMainWindow();
                if( mainWindow == null )
                    return null;

                // Only the first dock manager found in the main window's visual tree is used for
                // saving and loading layouts.
                var dockManagers = mainWindow.FindVisualChildren<XamDockManager>();
                if( dockManagers == null )
                    return null;

                return dockManagers.FirstOrDefault();
            });
        }
    }
}
