/*
 * A per-dependency context for individual tree items that adds nothing of its own. It only
 * forwards drag-drop, undo, collection, clipboard, navigation, dispatcher, command and application
 * services to ViewModelContext. Unlike TreeContextBase, it takes a thread dispatcher and no
 * contextual-menu factory.
 */
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Services;
using OblaRo.Threading;
using Sys = System.Threading;

namespace OblaRo.ViewModels;

[ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(ITreeItemContext))]
public class TreeItemContext
    : ViewModelContext, ITreeItemContext
{
    public TreeItemContext(Func<IDragDropListener> dropListenerFactory, 
                           Func<IUndoService> undoServiceFactory,
                           IViewBoundCollectionFactory collectionFactory,
                           IClipboardService clipboard,
                           INavigationService navigationService,
                           IViewModelThreadDispatcher dispatcher,
                           ICommandManager commandManager,
                           IOblaRoContext oblaRoContext)
        : base(dropListenerFactory, undoServiceFactory, collectionFactory, clipboard, navigationService, dispatcher, commandManager, oblaRoContext)
    { }
}
