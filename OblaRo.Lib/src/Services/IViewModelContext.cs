/*
 * Shared services handed to view models. It provides factories for drop listeners, undo services,
 * item wrappers and contextual menus. It also exposes app-wide clipboard, navigation, command,
 * file, settings, messaging, case and path services, and inherits notification and dispatcher
 * access.
 */
using OblaRo.Messaging;
using OblaRo.Settings;
using OblaRo.Threading;
using OblaRo.ViewModels;

namespace OblaRo.Services;

public interface IViewModelContext : INotify, IHasDispatcher
{
    IDragDropListener CreateDropListener();
    /// <summary>
    /// Because this is a factory method rather than a property, each call can return its own undo
    /// service.
    /// </summary>
    IUndoService CreateUndoService();
    IItemViewModel<T> CreateItem<T>(T item) where T : class;
    IContextualMenuViewModel CreateContextualMenuModel(IViewModel target);

    IClipboardService Clipboard { get; }
    INavigationService NavigationService { get; }
    ICommandManager CommandManager { get; }
    IFileManager FileManager { get; }
    IAppSettings AppSettings { get; }
    IMessenger AppMessenger { get; }
    bool IsAppShuttingDown { get; }
    ICaseProvider Case { get; }
    IPaths Paths { get; }
    IOblaRoContext OblaRoContext { get; }
}
