/*
 * Bundles the services that commands rely on: the command manager, work list, navigation,
 * main-thread dispatcher, messenger, settings, files, the case provider, the license status and
 * notifications. It also carries a flag for whether execution is enabled.
 */
using OblaRo.IO;
using OblaRo.Licensing;

namespace OblaRo.Services;

public interface ICommandContext
{
    ICommandManager CommandManager { get; }
    Threading.IWorkList WorkList { get; }
    INavigationService NavigationService { get;  }
    Threading.IDispatcher MainThreadDispatcher { get; }
    Messaging.IMessenger Messenger { get; }
    Settings.IAppSettings AppSettings { get; }
    IFileManager FileManager { get; }
    ICaseProvider Case { get; }
    bool IsExecutionEnabled { get; }
    LicenseStatus LicenseStatus { get; }
    INotificationService NotificationService { get; }
}
