/*
 * Windows version of the file browser context: it forwards every injected dependency to the base
 * constructor and supplies Windows filesystem items, with the desktop as the root.
 */
using OblaRo.IO;
using OblaRo.Threading;
using OblaRo.ViewModels;
using System;
namespace OblaRo.Services;

[ServiceRegistration(ServiceInstanceScope.TransientThread, typeof(IFileBrowserContext))]
public class WindowsFileBrowserContext : FileBrowserContext
{
  /// <summary>
  /// The root and node factories are wrapped in new lambdas that pass the context argument through
  /// unchanged.
  /// </summary>
  public WindowsFileBrowserContext(Func<IFileBrowserContext, IFilesystemRootViewModel> rootFactory,
                                   Func<IFileBrowserContext, IFilesystemItemViewModel> nodeFactory,
                                   IWorkList workList,
                                   Func<IDragDropListener> dropListenerFactory,
                                   Func<IUndoService> undoServiceFactory,
                                   IClipboardService clipboard,
                                   INavigationService navigationService,
                                   ICommandManager commandManager,
                                   IOblaRoContext oblaRoContext) : base((ctx) => rootFactory(ctx),
                                                                      (ctx) => nodeFactory(ctx),
                                                                      workList,
                                                                      dropListenerFactory,
                                                                      undoServiceFactory,
                                                                      clipboard,
                                                                      navigationService,
                                                                      commandManager,
                                                                      oblaRoContext)
  {
  }

  public IWpfFilesystemItem CreateDesktop()
  {
    return WindowsFilesystemItem.CreateDesktop(this.OblaRoContext.FileManager);
  }

  /// <summary>
  /// Each read builds a new desktop item rather than returning a cached one.
  /// </summary>
  public override IFilesystemItem FilesystemRoot => WindowsFilesystemItem.CreateDesktop(this.OblaRoContext.FileManager);

  public override IFilesystemItem CreateFilesystemItem(string path)
  {
    // Uses the context's FileManager, while the desktop members take OblaRoContext's.
    return new WindowsFilesystemItem(path, this.FileManager);
  }
}
