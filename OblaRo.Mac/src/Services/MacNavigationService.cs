/*
 * Provides the Mac build's navigation and dialog service by pairing WPF windows and dispatchers
 * with Avalonia storage pickers and an Infragistics dock manager. To save a layout, the code finds
 * the dock manager on the main window and serializes it through GetLayoutXml, which also caches
 * the XML in _mostRecentLayout. To load one, it snapshots a rollback layout if none is cached,
 * reads the file off the UI thread, then clears and reloads the panes on the dock's dispatcher,
 * retrying once with the cached layout if that fails. The file and folder dialogs run on the main
 * thread dispatcher, take the storage provider from the Avalonia TopLevel, and return an
 * unsuccessful FileDialogResult on a missing provider, a cancel or an exception.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Avalonia.Platform.Storage;
using MvvmCross.Navigation;
using OblaRo.Collections;
using OblaRo.Devices;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Threading;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Diagnostics;
using OblaRo.ViewModels.Presentation;
using OblaRo.Views;
using OblaRo.Views.Presentation;

namespace OblaRo.Services;

/// <summary>
/// Registered with single-instance scope under both IMacNavigationService and INavigationService,
/// so both interfaces resolve to the same object.
/// </summary>
[ServiceRegistration(ServiceInstanceScope.Single, typeof(IMacNavigationService), typeof(INavigationService))]
public class MacNavigationService : NavigationService, IMacNavigationService
{
    #region Fields

    /// <summary>
    /// Held lazily so the print context is only resolved when PrintContext is first read.
    /// </summary>
    private readonly Lazy<IPrintContext> _printContext;

    /// <summary>
    /// Layout XML captured by GetLayoutXml on every save, and before the first load if still null;
    /// LoadLayoutXmlInternal rolls back to it when applying a layout fails.
    /// </summary>
    private string? _mostRecentLayout;

    #endregion Fields

    #region Constructors

    public MacNavigationService(Func<IMessageBoxViewModel> messageDialogFactory,
        Func<IErrorViewModel> errorDetailDialogFactory, Func<IEditColorViewModel> editColorDialogFactory,
        IMvxNavigationService mvxNavigationService, Lazy<IPrintContext> printContext, 
        Lazy<IMainViewModel> mainModel, Lazy<IMediaBarViewModel> mediaBarModel, Lazy<IPresentationContext> presentation,
        Lazy<ICommandManager> commandManager, Lazy<IOblaRoContext> oblaRoContext)
        : base(messageDialogFactory, errorDetailDialogFactory, editColorDialogFactory, mvxNavigationService, mainModel, mediaBarModel,
            presentation, commandManager, oblaRoContext)
    {
        // Only the print context is kept here; every other dependency is handed to the base class.
        _printContext = printContext;
    }

    #endregion Constructors

    #region Properties

    /// <summary>
    /// Provides access to the shared MainView instance for sharing visuals in views
    /// </summary>
    public MainView? MainView => (OblaRoContext as WpfOblaRoContext)?.MainView;

    /// <summary>
    /// The first read creates the lazily resolved instance.
    /// </summary>
    private IPrintContext PrintContext => _printContext.Value;

    /// <summary>
    /// Provides access to the shared Avalonia TopLevel for showing dialogs from view models.
    /// </summary>
    public Avalonia.Controls.TopLevel? TopLevel => (OblaRoContext as MacOblaRoContext)?.AvaloniaTopLevel;

    /// <summary>
    /// Only this class and subclasses can set the flag.
    /// </summary>
    public bool IsUIHardwareAccelerationResetRequested { get; protected set; }

    #endregion Properties

    #region Methods

    //DEV-NOTE: Exists because the WPF version needs this
    public IWpfDisplay GetDisplay(Visual visual) => null!;

    /// <summary>
    /// Attempts to find the most recently focused view model of type <typeparamref name="TViewModel"/>> using an application search and optional
    /// predicate selector.  Otherwise asynchronously searches all windows of the main UI dispatcher
    /// for a view model instance of type <typeparamref name="TViewModel"/>.
    /// </summary>
    /// <returns>The view model instance found.</returns>
    public override async Task<TViewModel?> Find<TViewModel>(Func<TViewModel, bool>? predicate = null)
    {
        // The focus history is tried first, so a recently focused match wins over any open window.
        if (TryGetLastFocused(out TViewModel? result, predicate))
            return result;

        // This is the fallback when no focused match exists. It runs on the main dispatcher
        // because WPF windows must be read on their thread. It returns the first window whose
        // DataContext has the type and passes the predicate.
        return await ((IAppContext)OblaRoContext).MainThreadDispatcher.InvokeAsync(() =>
        {
            // No proper way to use Avalonia to get a window, so use WPF
            foreach (var w in System.Windows.Application.Current.Windows.OfType<Window>())
            {
                // With a null predicate, the first window whose DataContext is a TViewModel is
                // returned.
                if (w.DataContext is TViewModel vm && (predicate == null || predicate(vm)))
                    return vm;
            }

            // Yields null when no window matches.
            return default;
        });
    }

    /// <summary>
    /// Returns false when no dock manager exists or loading throws; the exception is logged here,
    /// including one rethrown by LoadLayoutXmlInternal after its rollback attempt.
    /// </summary>
    public override async Task<bool> TryLoadLayout(string path)
    {
        try
        {
            // FindDockManager returns null when there is no WPF Application or the main window
            // holds no XamDockManager.
            var dock = await FindDockManager();
            if (dock == null)
                return false;

            await LoadLayoutInternal(path, dock);
        }
        catch (Exception e)
        {
            Log.Handle(e, LogAspect.UI);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Returns false when no dock manager is found or serializing or writing fails; the exception
    /// is logged, not rethrown.
    /// </summary>
    public override async Task<bool> TrySaveLayout(string path)
    {
        try
        {
            var dock = await FindDockManager();
            if (dock == null)
                return false;

            // This also stores the XML in _mostRecentLayout, so a later failed load rolls back to
            // this saved layout.
            var layout = await GetLayoutXml(dock);
            // The file is written synchronously and any existing file at the path is overwritten.
            System.IO.File.WriteAllText(path, layout);
        }
        catch (Exception e)
        {
            Log.Handle(e, LogAspect.UI);
            return false;
        }

        return true;
    }

    /// <summary>
    /// The whole picker flow runs inside the main thread dispatcher, since the Avalonia storage
    /// provider belongs to the UI thread.
    /// </summary>
    public override async Task<FileDialogResult> ShowOpenFolderDialog(string? folderPath = null, string? title = null)
    {
        try
        {
            return await ((IAppContext)OblaRoContext).MainThreadDispatcher.InvokeAsync(async () =>
            {
                // Without a TopLevel there is no provider, so the dialog is never shown.
                if (!TryGetStorageProvider(out var sp))
                    return new FileDialogResult(false);

                // The start folder falls back to the user's Desktop when folderPath is null.
                var options = new FolderPickerOpenOptions
                {
                    Title = title ?? "Open",
                    AllowMultiple = false,
                    SuggestedStartLocation = folderPath != null
                        ? await sp.TryGetFolderFromPathAsync(folderPath)
                        : await sp.TryGetFolderFromPathAsync(Environment.GetFolderPath(Environment.SpecialFolder.Desktop))
                };

                var result = await sp.OpenFolderPickerAsync(options);
                // A cancelled picker gives a null or empty result, reported as unsuccessful.
                if (result == null || result.Count == 0)
                    return new FileDialogResult(false);

                // Items without a local path are dropped, so success can still come with fewer
                // paths than were picked.
                var paths = result.SelectToReadOnlyWhereNotNull(static r => r?.TryGetLocalPath());

                return new FileDialogResult(true, paths);
            });
        }
        catch (Exception e)
        {
            // Exceptions are only written to debug output, and the method then returns the
            // unsuccessful result below.
            Log.DebugOut(e.ToString(), null);
        }

        return new FileDialogResult(false);
    }

    public override async Task<FileDialogResult> ShowSaveFileDialog(IFileFilter filter, string? folderPath = null,
        string? title = null)
    {
        try
        {
            return await ((IAppContext)OblaRoContext).MainThreadDispatcher.InvokeAsync(async () =>
            {
                if (!TryGetStorageProvider(out var sp))
                    return new FileDialogResult(false);

                var options = new FilePickerSaveOptions
                {
                    Title = title ?? "Save",
                    SuggestedStartLocation = folderPath != null
                        ? await sp.TryGetFolderFromPathAsync(folderPath)
                        : await sp.TryGetFolderFromPathAsync(Environment.GetFolderPath(Environment.SpecialFolder.Desktop)),
                };

                // The save picker returns a single file, or null when the user cancels.
                var result = await sp.SaveFilePickerAsync(options);
                var path = result?.TryGetLocalPath();

                // Success needs a local path, which is wrapped as a one-element read-only array.
                return path != null
                    ? new FileDialogResult(true, path.AsReadOnlyArrayOf())
                    : new FileDialogResult(false);
            });
        }
        catch (Exception e)
        {
            Log.DebugOut(e.ToString(), null);
        }

        return new FileDialogResult(false);
    }

    public override async Task<FileDialogResult> ShowOpenFileDialog(IFileFilter filter, string? folderPath = null,
        string? title = null, bool allowMultiple = false, string? filename = null)
    {
        try
        {
            return await ((IAppContext)OblaRoContext).MainThreadDispatcher.InvokeAsync(async () =>
            {
                if (!TryGetStorageProvider(out var sp))
                    return new FileDialogResult(false);

                // filename is prefilled as the suggested name, and allowMultiple decides whether
                // several files can be chosen.
                var options = new FilePickerOpenOptions
                {
                    Title = title ?? "Open",
                    AllowMultiple = allowMultiple,
                    SuggestedFileName = filename,
                    SuggestedStartLocation = folderPath != null
                        ? await sp.TryGetFolderFromPathAsync(folderPath)
                        : await sp.TryGetFolderFromPathAsync(Environment.GetFolderPath(Environment.SpecialFolder.Desktop))
                };

                var result = await sp.OpenFilePickerAsync(options);
                if (result == null || result.Count == 0)
                    return new FileDialogResult(false);

                var paths = result.SelectToReadOnlyWhereNotNull(static r => r?.TryGetLocalPath());

                return new FileDialogResult(true, paths);
            });
        }
        catch (Exception e)
        {
            Log.DebugOut(e.ToString(), null);
        }

        return new FileDialogResult(false);
    }

    /// <summary>
    /// Delegates straight to the collection's own extension method.
    /// </summary>
    public override void SetViewSynchronizationEnabled<T>(IReadOnlyObservableList<T> collection, bool isEnabled) =>
        collection.SetViewSynchronizationEnabled(isEnabled);

    public override async Task<bool> UpdateBindings(IViewModel viewModel, BindingUpdateDirection direction = BindingUpdateDirection.All)
    {
        // Nothing is done for BindingUpdateDirection.None or when the view is not a WPF
        // DependencyObject.
        if (direction == BindingUpdateDirection.None || viewModel.PlatformView is not DependencyObject view)
            return false;

        // The update runs on the view's own dispatcher because WPF objects are bound to their
        // thread.
        await view.Dispatcher.InvokeAsync(() => view.UpdateBindings(direction));
        return true;
    }

    public override async Task<bool> UpdateAllBindings(BindingUpdateDirection direction = BindingUpdateDirection.All)
    {
        // No main view model means there is nothing to update.
        if (MainViewModel == null)
            return false;

        return await UpdateBindings(MainViewModel, direction);
    }

    public override async Task<bool> RefreshView(IViewModel viewModel)
    {
        if (viewModel.PlatformView is not DependencyObject view)
            return false;

        // Bindings are refreshed before the invalidation below is queued, so the redraw uses the
        // updated values.
        await UpdateBindings(viewModel);

        // Render priority places the invalidation among the dispatcher's rendering work.
        await view.Dispatcher.InvokeAsync(() =>
        {
            // Only UIElement views are invalidated; other dependency objects get just the binding
            // refresh.
            switch (view)
            {
                case UIElement element:
                    element.InvalidateVisualSynchronized();
                    break;
            }
        }, System.Windows.Threading.DispatcherPriority.Render).Task;

        return true;
    }

    public Task ResetUIHardwareAcceleration(int msDelay = 3000) => Task.CompletedTask;

    protected override void OnApplicationFocused()
    {
        base.OnApplicationFocused();

        // The reset runs only when the setting is on and the presentation timeline is not playing,
        // using a 200 ms delay.
        if (OblaRoContext.AppSettings.ResetUIHardwareAccelerationOnAppFocus && !Presentation.PresentationContent.Timeline.IsPlaying)
        {
            ResetUIHardwareAcceleration(200);
        }
    }

    /// <summary>
    /// False without a WPF Application; otherwise true when any of its windows is active, checked
    /// on the application's dispatcher.
    /// </summary>
    protected override Task<bool> CheckApplicationFocused() =>
        System.Windows.Application.Current is not { } app ? Task.FromResult(false) :
        app.Dispatcher.InvokeAsync(() =>
            System.Windows.Application.Current?.Windows.OfType<Window>().Any(static (w) => w.IsActive) == true).Task;

    protected override bool OnFocusRequested(IViewModel viewModel)
    {
        // Presentation windows are activated on their own dispatcher, and only if not already
        // active.
        if (viewModel.PlatformView is PresentationDisplayView presView)
        {
            presView.Dispatcher.InvokeChecked(() =>
            {
                if (!presView.IsActive)
                    presView.Activate();
            }, System.Windows.Threading.DispatcherPriority.Normal);
        }
        else if (viewModel is IViewerViewModel && viewModel.PlatformView is FrameworkElement element)
        {
            // Viewer views get keyboard focus instead of window activation.
            Keyboard.Focus(element);
        }

        // The base result is returned whichever branch ran.
        return base.OnFocusRequested(viewModel);
    }

    /// <summary>
    /// The layout is serialized on the dock's dispatcher and cached as the newest rollback target.
    /// </summary>
    private async Task<string> GetLayoutXml(Infragistics.Windows.DockManager.XamDockManager dockManager) => await dockManager.Dispatcher.InvokeAsyncChecked(() =>
    {
        var xml = dockManager.SaveLayout();
        _mostRecentLayout = xml;
        return xml;
    }, System.Windows.Threading.DispatcherPriority.Normal);

    private async Task LoadLayoutInternal(string path, Infragistics.Windows.DockManager.XamDockManager dockManager)
    {
        //NOTE: We store the layout here to have something to roll back to if loading fails
        _mostRecentLayout ??= await GetLayoutXml(dockManager);

        // The file is read on the thread pool to keep the UI thread free.
        var xml = await Task.Run(() => System.IO.File.ReadAllText(path));
        // The first attempt both rolls back and rethrows, so TryLoadLayout sees the failure after
        // the previous layout is restored.
        await dockManager.Dispatcher.InvokeAsyncChecked(() => LoadLayoutXmlInternal(xml, true, true, dockManager), System.Windows.Threading.DispatcherPriority.Normal);
    }

    private void LoadLayoutXmlInternal(string layoutXml, bool rollbackOnFailure, bool throwOnFailure, Infragistics.Windows.DockManager.XamDockManager dockManager)
    {
        var lastWorkspace = OblaRoContext.AppSettings.ActiveWorkspace?.Path ?? null;
        // The rollback target is captured before any pane is closed, preferring the cached XML.
        var lastLayout = _mostRecentLayout ?? lastWorkspace;

        try
        {
            //DEV-PATCH: In OblaRo this was patched to call FindVisualChildren because dockManager.Panes or LoadLayout don't remove all visual children for whatever reason
            var panes = dockManager.Panes.ToReadOnly();
            var childPanes = dockManager.FindVisualChildren<Infragistics.Windows.DockManager.SplitPane>().ToReadOnly();
            var contentPanes = dockManager.FindVisualChildren<Infragistics.Windows.DockManager.ContentPane>().ToReadOnly();
            // Each content pane found in the visual tree is closed by command before the pane
            // collection is cleared and the new layout loaded.
            foreach (var pane in contentPanes)
            {
                pane.ExecuteCommand(Infragistics.Windows.DockManager.ContentPaneCommands.Close);
            }

            dockManager.Panes.Clear();
            dockManager.LoadLayout(layoutXml);
        }
        catch (Exception e)
        {
            Log.Handle(e, LogAspect.UI);

            // The rollback call passes false for both flags, so if it fails as well it is only
            // logged and does not recurse again.
            if (rollbackOnFailure)
            {
                LoadLayoutXmlInternal(lastLayout, false, false, dockManager);
            }

            // throw; rethrows the original exception with its stack trace.
            if (throwOnFailure)
                throw;
        }
    }

    private System.Windows.Window? FindOwnerWindow(IViewModel? vm = null) => (vm ?? FocusHistory.ReadOnly.LastOrDefault())?.FindWindow();

    /// <summary>
    /// Returns null without a WPF Application; otherwise the first XamDockManager in the main
    /// window's visual tree, searched on the application's dispatcher.
    /// </summary>
    private static async Task<Infragistics.Windows.DockManager.XamDockManager?> FindDockManager()
    {
        var app = System.Windows.Application.Current;
        if (app == null)
        {
            return null;
        }

        return await app.Dispatcher.InvokeAsync(() => WindowHelper.FindMainWindow()?.FindVisualChildren<Infragistics.Windows.DockManager.XamDockManager>()?.FirstOrDefault());
    }

    private bool TryGetStorageProvider(out IStorageProvider sp)
    {
        // sp is null when there is no TopLevel or it has no storage provider, and the return value
        // reports which case happened.
        sp = TopLevel?.StorageProvider!;
        return sp != null;
    }

    #endregion Methods
}
