/*
 * Gathers the services and app state that commands read, as one shared instance registered under
 * ICommandContext. Most properties forward to the app context on every read, so busy state, case,
 * licence and settings are always current rather than copied. Only the work list, navigation and
 * notification services are fixed at construction. The command manager is resolved on first read.
 */
using OblaRo.IO;
using OblaRo.Licensing;
using OblaRo.Messaging;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Threading;
using System;

namespace OblaRo.Commands
{
  [ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(ICommandContext))]
  public class CommandContext : ContextBase, ICommandContext
  {
    #region Fields

    /// <summary>
    /// Lazy because the manager itself takes this context lazily; resolving both eagerly would be a
    /// circular dependency.
    /// </summary>
    private readonly Lazy<ICommandManager> _commandManager;

    #endregion

    #region Public Properties

    /// <summary>
    /// The first read resolves the manager; after that the same instance is returned.
    /// </summary>
    public ICommandManager CommandManager => _commandManager.Value;

    public INavigationService NavigationService { get; }

    public IWorkList WorkList { get; }

    public IMessenger Messenger => OblaRoContext.AppMessenger;

    public IDispatcher MainThreadDispatcher => OblaRoContext.MainThreadDispatcher;

    /// <summary>
    /// Commands stay enabled during startup and shutdown even while the context reports busy.
    /// </summary>
    public bool IsExecutionEnabled => !OblaRoContext.IsBusy || OblaRoContext.IsStartingUp || OblaRoContext.IsShuttingDown;

    public IAppSettings AppSettings => OblaRoContext.AppSettings;

    public IFileManager FileManager => OblaRoContext.FileManager;

    public ICaseProvider Case => OblaRoContext.Case;

    public LicenseStatus LicenseStatus => OblaRoContext.LicenseStatus;

    public INotificationService NotificationService { get; }

    #endregion

    #region Constructors

    /// <summary>
    /// Only stores its arguments and resolves nothing.
    /// </summary>
    public CommandContext(Lazy<ICommandManager> commandManager, IWorkList workList, INavigationService navigationService, IOblaRoContext oblaRoContext, INotificationService notificationService) : base(oblaRoContext)
    {
      WorkList = workList;
      NavigationService = navigationService;
      NotificationService = notificationService;

      _commandManager = commandManager;
    }

    #endregion

    #region Overrides

    /// <summary>
    /// Hides the base member with a public property returning the same context, which the
    /// forwarding properties above read on each access.
    /// </summary>
    public new IOblaRoContext OblaRoContext => base.OblaRoContext;

    #endregion
  }
}
