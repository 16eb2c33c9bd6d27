/*
 * Context handed to view models. It has factories for drop listeners, undo services, item models,
 * contextual menus and view-bound collections, plus the clipboard, navigation, commands, files,
 * settings, messenger, case, paths and app context.
 */
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.IO;
using OblaRo.Messaging;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Threading;

namespace OblaRo.ViewModels;

public interface IViewModelContext : INotify, IHasDispatcher
{
    IDragDropListener CreateDropListener();

    IUndoService CreateUndoService();

    /// <summary>
    /// T must be a reference type, and the result is an IItemViewModel&lt;T&gt; for the given item.
    /// </summary>
    IItemViewModel<T> CreateItem<T>(T item) where T : class;

    /// <summary>
    /// Takes the view model that the menu model is created for.
    /// </summary>
    IContextualMenuViewModel CreateContextualMenuModel(IViewModel target);

    IViewBoundCollection<T> CreateViewBoundCollection<T>();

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
