/*
 * Provides the shared tree context behind the file browser. It adapts the file browser's typed
 * root and node factories to the generic tree base by casting the context they receive, and it
 * fixes selection to siblings. It also creates the long-running "Load files" work operation that
 * FileBrowserViewModel uses for folder loads. Derived classes supply the filesystem root and how a
 * path becomes a filesystem item.
 */
using System;
using Autofac;
using OblaRo.Commands;
using OblaRo.Models;
using OblaRo.Threading;
using OblaRo.Services;
using OblaRo.Settings;
using MvvmCross.Commands;
using OblaRo.IO;
using OblaRo.Collections;

namespace OblaRo.ViewModels
{
    [ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(IFileBrowserContext))]
    public abstract class FileBrowserContext : TreeContextBase<IFilesystemRootViewModel, IFilesystemItem, IFilesystemItemViewModel>, IFileBrowserContext
    {
        public FileBrowserContext(
            Func<IFileBrowserContext, IFilesystemRootViewModel> rootFactory,
            Func<IFileBrowserContext, IFilesystemItemViewModel> nodeFactory,
            IWorkList workList,
            Func<IDragDropListener> dropListenerFactory,
            Func<IUndoService> undoServiceFactory,
            IViewBoundCollectionFactory collectionFactory,
            IClipboardService clipboard,
            INavigationService navigationService,
            ICommandManager commandManager,
            IOblaRoContext oblaRoContext)
                : base(ctx => rootFactory((IFileBrowserContext)ctx), ctx => nodeFactory((IFileBrowserContext)ctx), null, workList,
                      dropListenerFactory, undoServiceFactory, collectionFactory, clipboard, navigationService, commandManager, oblaRoContext)
        {
            SelectionMode = TreeSelectionMode.Siblings;
            // UpdateActivePath creates a cancellable token from this operation for each
            // folder-content load.
            LoadFilesOp = new WorkOperation("Load files", TaskDispatcher.LongRunning, workList);
        }

        public abstract IFilesystemItem CreateFilesystemItem(string path);
        public abstract IFilesystemItem FilesystemRoot { get; }
        public WorkOperation LoadFilesOp { get; }
    }
}
