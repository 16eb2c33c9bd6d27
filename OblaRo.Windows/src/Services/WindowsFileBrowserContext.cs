/*
 * Provides the Windows file browser context. It adapts the injected view-model factories to the
 * base class's delegate signatures and creates Windows filesystem items, with the desktop as the
 * browsing root.
 */
using System;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.ViewModels;
using OblaRo.Widgets;
using OblaRo.IO;
using OblaRo.Threading;
using OblaRo.Windows.IO;
using static OblaRo.ServiceRegistrationAttribute;

namespace OblaRo.Windows.Services
{
    [OblaRo.ServiceRegistrationAttribute(instanceScope: transient, typeof(IFileBrowserContext))]
    public class WindowsFileBrowserContext : FileBrowserContext
    {
        /// <summary>
        /// The factories are wrapped, not called, here. When the base invokes a wrapper, its
        /// context argument is cast to IFileBrowserContext, and the cast throws if the argument is
        /// not one.
        /// </summary>
        public WindowsFileBrowserContext(
            Func<IFileBrowserContext, IFilesystemRootViewModel> rootFactory,
            Func<IFileBrowserContext, IFilesystemItemViewModel> nodeFactory,
            IWorkList workList,
            Func<IDragDropListener> dropListenerFactory,
            Func<IUndoService> undoServiceFactory,
            IClipboardService clipboard,
            INavigationService navigationService,
            ICommandManager commandManager,
            IOblaRoContext oblaRoContext)
            : base(ctx => rootFactory((IFileBrowserContext)ctx), ctx=>nodeFactory((IFileBrowserContext) ctx), workList, 
                  dropListenerFactory, undoServiceFactory, clipboard, navigationService, commandManager, oblaRoContext)
        { }


        public IWindowsFilesystemItem CreateDesktop()
        {
            return WindowsFilesystemItem.CreateDesktop(OblaRoContext.FileManager);
        }

        /// <summary>
        /// The property calls WindowsFilesystemItem.CreateDesktop on every read, the same call that
        /// CreateDesktop makes.
        /// </summary>
        public override IFilesystemItem FilesystemRoot => WindowsFilesystemItem.CreateDesktop(OblaRoContext.FileManager);

        public override IFilesystemItem CreateFilesystemItem(string path)
        {
            // Every path is wrapped in a WindowsFilesystemItem bound to the base FileManager.
            return new WindowsFilesystemItem(path, FileManager);
        }
    }
}
