/*
 * Bundles the services a command needs when it runs: the command manager, navigation, the work
 * list, the messenger, the main-thread dispatcher and the app-level context. The command manager
 * is resolved lazily on first access. Most properties read through to the shared app context on
 * each access.
 */
using OblaRo.Commands;
using OblaRo.Messaging;
using OblaRo.Threading;
using OblaRo.Licensing;
using OblaRo.Models;
using OblaRo.Settings;

namespace OblaRo.Services;

[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(ICommandContext))]
public class CommandContext : ContextBase, ICommandContext
{
    private readonly Lazy<ICommandManager> _commandManager;

    public CommandContext(Lazy<ICommandManager> commandManager, IWorkList workList, INavigationService navigationService, IOblaRoContext oblaRoContext)
        : base(oblaRoContext)
    {
        WorkList = workList;
        NavigationService = navigationService;
        _commandManager = commandManager;
    }

    public ICommandManager CommandManager => _commandManager.Value;
    public INavigationService NavigationService { get; }
    public IWorkList WorkList { get; }
    public IMessenger Messenger => OblaRoContext.AppMessenger;
    public IDispatcher MainThreadDispatcher => OblaRoContext.MainThreadDispatcher;
    /// <summary>
    /// Commands may run when the app isn't busy, and also while it is starting up or shutting down
    /// even if it is busy.
    /// </summary>
    public bool IsExecutionEnabled => !OblaRoContext.IsBusy || OblaRoContext.IsStartingUp || OblaRoContext.IsShuttingDown;

    public new IOblaRoContext OblaRoContext => base.OblaRoContext;
    public IAppSettings AppSettings => OblaRoContext.AppSettings;
    public IFileManager FileManager => OblaRoContext.FileManager;
    public ICaseProvider Case => OblaRoContext.Case;
    public LicenseStatus LicenseStatus => OblaRoContext.LicenseStatus;
}
