/*
 * Application lifecycle surface: asynchronous Startup and Shutdown, busy and lifecycle state
 * flags, version text and the main-thread dispatcher; Shutdown is told whether the user started
 * it.
 */
using OblaRo.Threading;

namespace OblaRo.Services;

public interface IAppContext : INotify
{
    Task Startup();
    Task Shutdown(bool userInitiatedShutdown);

    Version Version { get; }
    string VersionSuffix { get; }
    IMainThreadDispatcher MainThreadDispatcher { get; }
    bool IsBusy { get; }
    bool IsStartingUp { get; }
    bool IsShuttingDown { get; }
    bool IsStarted { get; }
}
