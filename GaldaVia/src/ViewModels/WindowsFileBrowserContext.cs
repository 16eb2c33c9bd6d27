/*
 * File browser context for Windows, registered with a new instance per dependency. The constructor
 * forwards every dependency to the base class and wraps the root and node factories in lambdas.
 * Filesystem items are Windows items, and the desktop serves as the root.
 */
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.IO;
using OblaRo.Threading;
using OblaRo.Services;
using OblaRo.ViewModels;

namespace OblaRo.ViewModels;

[ServiceRegistration(ServiceInstanceScope.DependencyInstance, typeof(IFileBrowserContext))]
public class WindowsFileBrowserContext
	: FileBrowserContext
{
	public WindowsFileBrowserContext
	(
		Func<IFileBrowserContext, IFilesystemRootViewModel> rootFactory,
		Func<IFileBrowserContext, IFilesystemItemViewModel> nodeFactory,
		IWorkList workList,
		Func<IDragDropListener> dropListenerFactory,
		Func<IUndoService> undoServiceFactory,
		IViewBoundCollectionFactory collectionFactory,
		IClipboardService clipboard,
		INavigationService navigationService,
		ICommandManager commandManager,
		IOblaRoContext oblaRoContext
	) : base
	(
		(ctx) => rootFactory(ctx),
		(ctx) => nodeFactory(ctx),
		workList,
		dropListenerFactory,
		undoServiceFactory,
		collectionFactory,
		clipboard,
		navigationService,
		commandManager,
		oblaRoContext
	)
	{
	}

	/// <summary>
	/// Builds the same desktop item as FilesystemRoot but returns it typed for WPF use.
	/// </summary>
	public IWpfFilesystemItem CreateDesktop()
	{ return WindowsFilesystemItem.CreateDesktop(OblaRoContext.FileManager); }

	/// <summary>
	/// A new desktop item is created on every read, so two reads give separate instances.
	/// </summary>
	public override IFilesystemItem FilesystemRoot { get { return WindowsFilesystemItem.CreateDesktop(OblaRoContext.FileManager); } }

	public override IFilesystemItem CreateFilesystemItem(string path)
	{
		return new WindowsFilesystemItem(path, FileManager) as IFilesystemItem;
	}
}
