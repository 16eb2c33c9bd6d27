/*
 * Gives view models one object that carries the application services they use. The clipboard,
 * navigation, command manager and dispatcher are kept from constructor arguments. Paths, file
 * manager, settings, messenger, case and the shutdown flag are read through OblaRoContext each
 * time they are accessed. The undo service, drop listener and contextual menu come from factories
 * stored at construction. The public constructor chains to the protected one that stores a given
 * dispatcher, passing no menu factory.
 */
using OblaRo.Messaging;
using OblaRo.Settings;
using OblaRo.ViewModels;
using OblaRo.Threading;

namespace OblaRo.Services;

/// <summary>
/// The contract handed to view models; ViewModelContext below is the implementation registered for
/// it.
/// </summary>
public interface IViewModelContext : IContext
{
    IOblaRoContext OblaRoContext { get; }
    IDispatcher Dispatcher { get; }
    ICommandManager CommandManager { get; }
    IPaths Paths { get; }
    IFileManager FileManager { get; }
    IAppSettings AppSettings { get; }
    IClipboardService Clipboard { get; }
    INavigationService NavigationService { get; }
    IMessenger AppMessenger { get; }
    ICaseProvider Case { get; }
    bool IsAppShuttingDown { get; }

    IItemViewModel<T> CreateItem<T>(T item) where T : class;
    IUndoService CreateUndoService();
    IDragDropListener CreateDropListener();
    IContextualMenuViewModel? CreateContextualMenuModel(IViewModel target);
}

/// <summary>
/// The attribute registers a single instance for IViewModelContext, so every consumer shares this
/// object and the services it holds.
/// </summary>
[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IViewModelContext))]
public class ViewModelContext : ContextBase, IViewModelContext
{
    /// <summary>
    /// Factories are kept rather than invoked here, so each Create call below runs its factory
    /// again.
    /// </summary>
    private readonly Func<IUndoService> _undoServiceFactory;
    private readonly Func<IDragDropListener> _dropListenerFactory;
    private readonly Func<IViewModel, IContextualMenuViewModel>? _contextualMenuModelFactory;

    /// <summary>
    /// Eight arguments select the protected overload that stores the given dispatcher; the leading
    /// null leaves this context without a menu factory.
    /// </summary>
    public ViewModelContext(Func<IDragDropListener> dropListenerFactory, Func<IUndoService> undoServiceFactory, IClipboardService clipboard, INavigationService navigationService, IViewModelThreadDispatcher dispatcher, ICommandManager commandManager, IOblaRoContext oblaRoContext)
    : this(null, dropListenerFactory, undoServiceFactory, clipboard, navigationService, dispatcher, commandManager, oblaRoContext)
    {
    }

    /// <summary>
    /// This constructor takes an explicit dispatcher. The overload below takes none, so derived
    /// contexts built through it dispatch on the main thread.
    /// </summary>
    protected ViewModelContext(Func<IViewModel, IContextualMenuViewModel>? contextualMenuModelFactory, Func<IDragDropListener> dropListenerFactory, Func<IUndoService> undoServiceFactory, IClipboardService clipboard, INavigationService navigationService, IDispatcher dispatcher, ICommandManager commandManager, IOblaRoContext oblaRoContext)
    : base(oblaRoContext)
    {
        _contextualMenuModelFactory = contextualMenuModelFactory;
        _dropListenerFactory = dropListenerFactory;
        _undoServiceFactory = undoServiceFactory;

        CommandManager = commandManager;
        Dispatcher = dispatcher;
        Clipboard = clipboard;
        NavigationService = navigationService;
    }

    protected ViewModelContext(Func<IViewModel, IContextualMenuViewModel>? contextualMenuModelFactory, Func<IDragDropListener> dropListenerFactory, Func<IUndoService> undoServiceFactory, IClipboardService clipboard, INavigationService navigationService, ICommandManager commandManager, IOblaRoContext oblaRoContext)
    : base(oblaRoContext)
    {
        _contextualMenuModelFactory = contextualMenuModelFactory;
        _dropListenerFactory = dropListenerFactory;
        _undoServiceFactory = undoServiceFactory;

        CommandManager = commandManager;
        // Taken from the context once, at construction, so this context keeps that dispatcher for
        // its lifetime.
        Dispatcher = oblaRoContext.MainThreadDispatcher;
        Clipboard = clipboard;
        NavigationService = navigationService;
    }

    /// <summary>
    /// Each item view model is given this context, so items reach the same shared services.
    /// </summary>
    public IItemViewModel<T> CreateItem<T>(T item) where T : class => new ItemViewModel<T>(item, this);
    /// <summary>
    /// Returns whatever the stored factory produces on this call.
    /// </summary>
    public IUndoService CreateUndoService() => _undoServiceFactory();
    public IDragDropListener CreateDropListener() => _dropListenerFactory();
    /// <summary>
    /// Returns null when no menu factory was given, as with the public constructor.
    /// </summary>
    public IContextualMenuViewModel? CreateContextualMenuModel(IViewModel target) => _contextualMenuModelFactory?.Invoke(target);

    /// <summary>
    /// The base value is asserted non-null, since every constructor requires a context.
    /// </summary>
    public new IOblaRoContext OblaRoContext => base.OblaRoContext!;
    public IDispatcher Dispatcher { get; }
    public ICommandManager CommandManager { get; }
    /// <summary>
    /// These forward to OblaRoContext on every read instead of caching, so they follow whatever the
    /// context returns at that moment.
    /// </summary>
    public IPaths Paths => OblaRoContext.Paths;
    public IFileManager FileManager => OblaRoContext.FileManager;
    public IAppSettings AppSettings => OblaRoContext.AppSettings;
    public IClipboardService Clipboard { get; }
    public INavigationService NavigationService { get; }
    public IMessenger AppMessenger => OblaRoContext.AppMessenger;
    public ICaseProvider Case => OblaRoContext.Case;
    /// <summary>
    /// Read from the context on each access, so it turns true once the context reports shutdown.
    /// </summary>
    public bool IsAppShuttingDown => OblaRoContext.IsShuttingDown;
}
