/*
 * Gives each tree item its own view model context, a new instance per dependency. It passes every
 * injected service straight to ViewModelContext, supplying a thread dispatcher where the tree
 * context supplies a contextual menu factory.
 */
using OblaRo.Models;
using OblaRo.ViewModels;

namespace OblaRo.Services;

public interface ITreeItemContext : IViewModelContext
{
}

[ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(ITreeItemContext))]
public class TreeItemContext : ViewModelContext, ITreeItemContext
{
    public TreeItemContext(Func<IDragDropListener> dropListenerFactory, Func<IUndoService> undoServiceFactory, IClipboardService clipboard, INavigationService navigationService, IViewModelThreadDispatcher dispatcher, ICommandManager commandManager, IOblaRoContext oblaRoContext)
    : base(dropListenerFactory, undoServiceFactory, clipboard, navigationService, dispatcher, commandManager, oblaRoContext)
    {
    }
}
