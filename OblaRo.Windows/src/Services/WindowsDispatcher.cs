/*
 * Starts background STA threads that each run a WPF dispatcher loop. WindowsDispatcher wraps such
 * a dispatcher as an IDispatcher. StartDispatcher blocks until the new thread has published its
 * dispatcher. Unhandled dispatcher exceptions are logged and marked handled so the loop keeps
 * running.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using OblaRo.Threading;

[assembly: InternalsVisibleTo("OblaRo.Windows_LibUnitTests")]
namespace OblaRo.Windows.Services;

public class WindowsDispatcher : DispatcherProxy, IDispatcher
{
    public WindowsDispatcher(Dispatcher dispatcher, bool dispatchSynchronouslyWhenSynchronized = false): base(dispatcher, dispatchSynchronouslyWhenSynchronized)
    {
    }
    
    public static Dispatcher StartDispatcher() => StartDispatcher(null!);
    public static Dispatcher StartDispatcher(string name)
    {
        var completion = new TaskCompletionSource<Dispatcher>();
        var startup = new Thread(() =>
        {
            try
            {
                var dispatcher = Dispatcher.CurrentDispatcher;
                dispatcher.UnhandledException += HandleDispatcherUnhandledException;
                // The result must be set before Run, because Run blocks this thread until the
                // dispatcher shuts down.
                completion.SetResult(dispatcher);
                Dispatcher.Run();
            }
            catch (Exception ex)
            {
                Log.Handle(ex, LogAspect.UserInterface, innerCondition: false);
                Log.Error("A fatal error has brought down a thread dispatcher." + Str.Nl2 +
                         "This is bad. Please report the error and close and relaunch the app.", LogAspect.UserInterface);
            }
        })
        {
            // A null, empty or blank name falls back to the default thread name.
            Name = !string.IsNullOrWhiteSpace(name) ? name : "OblaRo Dispatcher Thread",
        };
        // WPF dispatchers and visuals require a single-threaded apartment thread.
        startup.SetApartmentState(ApartmentState.STA);
        startup.IsBackground = true;
        startup.Start();
        // Blocks the caller until the new thread has set its dispatcher.
        return completion.Task.Result;
    }

    private static void HandleDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        try
        {
            // Only while a debugger is attached, exceptions about visual tree changes are skipped
            // without logging.
            if (Debugger.IsAttached)
            {
                if (e.Exception is InvalidOperationException invalidException)
                {
                    if (invalidException.Message.StartsWith("The visual tree has been changed "))
                        return;
                }
            }
            Log.Handle(e.Exception, LogAspect.UserInterface, innerCondition: false);
        }
        finally
        {
            // Set in finally, so the exception counts as handled even if logging throws.
            e.Handled = true;
        }
    }
}
