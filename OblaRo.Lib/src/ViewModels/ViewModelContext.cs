#nullable disable
using Autofac;
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.IO;
using OblaRo.Messaging;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Threading;

namespace OblaRo.ViewModels;

/// <summary>
/// Represents view model dependencies.
/// </summary>
[ServiceRegistration(instanceScope: ServiceInstanceScope.SingleInstance, aliases: typeof(IViewModelContext))]
public class ViewModelContext : ContextBase, IViewModelContext
{
    private readonly Func<IUndoService> _undoServiceFactory;
    private readonly Func<IDragDropListener> _dropListenerFactory;
    private readonly Func<IViewModel, IContextualMenuViewModel> _contextualMenuModelFactory;
    private readonly IViewBoundCollectionFactory _collectionFactory;

    /// <summary>
    /// Initializes a new instance.
    /// </summary>
    /// <param name="dropListenerFactory">
    /// The drop listener factory.
    /// </param>
    /// <param name="undoServiceFactory">
    /// The undo service factory.
    /// </param>
    /// <param name="collectionFactory">
    /// View bound collection factory.
    /// </param>
    /// <param name="clipboard">
    /// Clipboard services.
    /// </param>
    /// <param name="navigationService">
    /// Navigation services.
    /// </param>
    /// <param name="dispatcher">
    /// View model specific thread dispatcher.
    /// </param>
    public ViewModelContext(
            Func<IDragDropListener> dropListenerFactory,
            Func<IUndoService> undoServiceFactory,
            IViewBoundCollectionFactory collectionFactory,
            IClipboardService clipboard,
            INavigationService navigationService,
            IViewModelThreadDispatcher dispatcher,
            ICommandManager commandManager,
            IOblaRoContext oblaRoContext
        ) : this(null, dropListenerFactory, undoServiceFactory, collectionFactory, clipboard, navigationService, dispatcher, commandManager, oblaRoContext)
    { }
    ///<inheritdoc/>
    protected ViewModelContext(
            Func<IViewModel, IContextualMenuViewModel> contextualMenuModelFactory,
            Func<IDragDropListener> dropListenerFactory,
            Func<IUndoService> undoServiceFactory,
            IViewBoundCollectionFactory collectionFactory,
            IClipboardService clipboard,
            INavigationService navigationService,
            IDispatcher dispatcher,
            ICommandManager commandManager,
            IOblaRoContext oblaRoContext
        ) : base(oblaRoContext)
    {
        // Stays null when built through the public constructor, so CreateContextualMenuModel then
        // returns null.
        _contextualMenuModelFactory = contextualMenuModelFactory;
        _dropListenerFactory = dropListenerFactory;
        _undoServiceFactory = undoServiceFactory;
        _collectionFactory = collectionFactory;

        CommandManager = commandManager;
        Dispatcher = dispatcher;
        Clipboard = clipboard;
        NavigationService = navigationService;
    }

    protected ViewModelContext(
            Func<IViewModel, IContextualMenuViewModel> contextualMenuModelFactory,
            Func<IDragDropListener> dropListenerFactory,
            Func<IUndoService> undoServiceFactory,
            IViewBoundCollectionFactory collectionFactory,
            IClipboardService clipboard,
            INavigationService navigationService,
            ICommandManager commandManager,
            IOblaRoContext oblaRoContext
        ) : base(oblaRoContext)
    {
        // This overload takes no dispatcher, so contexts built through it dispatch on the main
        // thread.
        _contextualMenuModelFactory = contextualMenuModelFactory;
        _dropListenerFactory = dropListenerFactory;
        _undoServiceFactory = undoServiceFactory;
        _collectionFactory = collectionFactory;

        CommandManager = commandManager;
        Dispatcher = oblaRoContext.MainThreadDispatcher;
        Clipboard = clipboard;
        NavigationService = navigationService;
    }

    ///<inheritdoc/>
    public IViewBoundCollection<T> CreateViewBoundCollection<T>() => _collectionFactory.Create<T>();

    /// <summary>
    /// Creates new item view model instance.
    /// </summary>
    /// <typeparam name="T">
    /// Type of item contained by the view model.
    /// </typeparam>
    /// <param name="item">
    /// The item that serves as the data source for binding.
    /// </param>
    /// <returns>
    /// A new item view model instance.
    /// </returns>
    public IItemViewModel<T> CreateItem<T>(T item)
        where T : class
            => new ItemViewModel<T>(item, this);

    /// <summary>
    /// Creates a new undo service.
    /// </summary>
    /// <returns>
    /// A newly created undo service instance.
    /// </returns>
    public IUndoService CreateUndoService() => _undoServiceFactory();

    /// <summary>
    /// Creates a new drop listener.
    /// </summary>
    /// <returns>
    /// A newly created drop listener instance.
    /// </returns>
    public IDragDropListener CreateDropListener() => _dropListenerFactory();

    /// <summary>
    /// Creates a new contextual menu model.
    /// </summary>
    /// <returns>
    /// A newly created <see cref="IContextualMenuViewModel"/> instance.
    /// </returns>
    public IContextualMenuViewModel CreateContextualMenuModel(IViewModel target) => _contextualMenuModelFactory?.Invoke(target);

    ///<inheritdoc/>
    public IDispatcher Dispatcher { get; }

    ///<inheritdoc/>
    public ICommandManager CommandManager { get; }

    ///<inheritdoc/>
    public IFileManager FileManager => OblaRoContext.FileManager;

    ///<inheritdoc/>
    public IAppSettings AppSettings => OblaRoContext.AppSettings;

    ///<inheritdoc/>
    public IClipboardService Clipboard { get; }

    ///<inheritdoc/>
    public INavigationService NavigationService { get; }

    ///<inheritdoc/>
    public IMessenger AppMessenger => OblaRoContext.AppMessenger;

    ///<inheritdoc/>
    public ICaseProvider Case => OblaRoContext.Case;

    ///<inheritdoc/>
    public bool IsAppShuttingDown => OblaRoContext.IsShuttingDown;

    ///<inheritdoc/>
    public new IOblaRoContext OblaRoContext => base.OblaRoContext;

    ///<inheritdoc/>
    public IPaths Paths => OblaRoContext.Paths;
}
