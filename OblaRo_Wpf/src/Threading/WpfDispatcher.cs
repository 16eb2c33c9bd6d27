/*
 * Starts separate WPF message loops, each on its own background STA thread, and wraps them in the
 * dispatcher proxy. StartDispatcher blocks the caller until the new thread has created its
 * Dispatcher and passed it back through a TaskCompletionSource, then returns it while the thread
 * keeps running the loop. Exceptions the loop does not handle go to a shared handler, which logs
 * them and marks them handled so the loop keeps running.
 */
using OblaRo.Threading;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace OblaRo.Threading
{
    public class WpfDispatcher : DispatcherProxy, IDispatcher
    {
        public WpfDispatcher(System.Windows.Threading.Dispatcher dispatcher, bool dispatchSynchronouslyWhenSynchronized = false)
            : base(dispatcher, dispatchSynchronouslyWhenSynchronized)
        {
        }

        public static System.Windows.Threading.Dispatcher StartDispatcher() => StartDispatcher(null);

        public static System.Windows.Threading.Dispatcher StartDispatcher(string name)
        {
            var taskDispathcer = new TaskCompletionSource<System.Windows.Threading.Dispatcher>();
            var thread = new Thread(() =>
            {
                try
                {
                    var currentDispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
                    currentDispatcher.UnhandledException += HandleDispatcherUnhandledException;
                    // The dispatcher is published before Run because Run blocks until the loop
                    // shuts down, and the waiting caller would otherwise never get it.
                    taskDispathcer.SetResult(currentDispatcher);

                    // Exceptions that escape the loop end up in the catch below, after which the
                    // thread exits.
                    System.Windows.Threading.Dispatcher.Run();
                }
                catch (Exception ex)
                {
                    Log.Handle(ex);
                    Log.Error($"A fatal error has brought down a thread dispatcher.{Str.Nl2}This is bad. Please report the error and close and relaunch the app.");
                }
            })
            {
                Name = !string.IsNullOrWhiteSpace(name)
                        ? name
                        : "OblaRo Dispatcher Thread"
            };
            // WPF requires STA threads for UI objects, and the apartment state has to be set
            // before Start.
            thread.SetApartmentState(ApartmentState.STA);
            // As a background thread, it does not keep the process alive once the foreground
            // threads exit.
            thread.IsBackground = true;
            thread.Start();

            // Blocks the caller until the new thread calls SetResult.
            return taskDispathcer.Task.Result;
        }

        private static void HandleDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            try
            {
                // Only while a debugger is attached, this one visual-tree message is dropped
                // without logging, but it is still marked handled by the finally block.
                if (System.Diagnostics.Debugger.IsAttached
                    && e.Exception is InvalidOperationException ivalidOpEx
                    && ivalidOpEx.Message.StartsWith("The visual tree has been changed "))
                {
                    return;
                }
                Log.Handle(e.Exception);
            }
            finally
            {
                // Setting Handled in finally covers the skipped case and any exception thrown by
                // the logger, so no exception stops the loop.
                e.Handled = true;
            }
        }
    }
}
