/*
 * An abstract tree context over filesystem items. It adapts the factories, which are typed on
 * IFileBrowserContext, to the base class's context-typed factories. It sets sibling-only selection
 * and creates one long-running work operation for loading files. Subclasses supply the root item
 * and map paths to items.
 */
using System;
using OblaRo.Settings;
using OblaRo.ViewModels;
using OblaRo.IO;
using OblaRo.Threading;
namespace OblaRo.Services;

[ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(IFileBrowserContext))]
public abstract class FileBrowserContext : TreeContextBase<IFilesystemRootViewModel, IFilesystemItem, IFilesystemItemViewModel>, IFileBrowserContext
{
	public FileBrowserContext(Func<IFileBrowserContext, IFilesystemRootViewModel> rootFactory, Func<IFileBrowserContext, IFilesystemItemViewModel> nodeFactory, IWorkList workList, Func<IDragDropListener> dropListenerFactory,
		Func<IUndoService> undoServiceFactory, IClipboardService clipboard, INavigationService navigationService, ICommandManager commandManager, IOblaRoContext oblaRoContext)
		: base(ctx => rootFactory((IFileBrowserContext)ctx), ctx => nodeFactory((IFileBrowserContext)ctx), null, workList, dropListenerFactory, undoServiceFactory, clipboard, navigationService, commandManager, oblaRoContext)
	{
		SelectionMode = TreeSelectionMode.Siblings;
		// Each instance gets its own operation, scheduled on TaskDispatcher.LongRunning and
		// tracked through the injected work list.
		LoadFilesOp = new WorkOperation("Load files", TaskDispatcher.LongRunning, workList);
	}

	public WorkOperation LoadFilesOp { get; }

	public abstract IFilesystemItem CreateFilesystemItem(string path);
	public abstract IFilesystemItem FilesystemRoot { get; }
}
