/*
 * Adapts the shared application context to WPF: at startup it subscribes to the dispatcher and
 * AppDomain unhandled-exception events, then runs the base startup while a loading window stays
 * visible for a fixed pause before it is closed on the main thread. Both exception events feed one
 * private handler that drops cancellations and some debugger-only WPF noise, and logs everything
 * else. Shutdown calls WPF's application shutdown only when the user started it. SystemInfo
 * narrows the base service to its Windows interface.
 */
using Autofac;
using MvvmCross.ViewModels;
using OblaRo.IO;
using OblaRo.Licensing;
using OblaRo.Messaging;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Threading;
using OblaRo.ViewModels;
using OblaRo.Controls;
using System;
using System.ComponentModel;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.ExceptionServices;
using System.Security.Permissions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using OblaRo.IO;
using OblaRo.Licensing;
using OblaRo.Messaging;

namespace OblaRo.Windows.Services
{
    public abstract class WindowsOblaRoContextBase : OblaRoContext
    {
        protected WindowsOblaRoContextBase(Func<IWindowViewModel> mainModel,
                                   Lazy<IAppSettings> appSettings,
                                   Lazy<IMessenger> messenger,
                                   Lazy<IWorkList> workList,
                                   Lazy<ICommandManager> commandManager,
                                   Lazy<IFileManager> fileManager,
                                   Lazy<IKeyHookService> keyHookService,
                                   Lazy<ILicenseService> licenseService,
                                   Lazy<ILogger> logger,
                                   Lazy<ISystemInfo> systemInfo,
                                   Lazy<INavigationService> navigationService,
                                   Lazy<IPaths> paths,
                                   Lazy<ILicenseActivationViewModel> licenseActivationModel,
                                   Lazy<IMainThreadDispatcher> mainThreadDispatcher,
                                   Lazy<ISignatureValidator> signatureValidator,
                                   Lazy<ICaseProvider> caseProvider,
                                   Lazy<IHelpDirectory> help)
            : base(mainModel, appSettings, messenger, workList, commandManager, fileManager, keyHookService, licenseService, logger, systemInfo, navigationService, paths,
                   licenseActivationModel, mainThreadDispatcher, signatureValidator, caseProvider, help)
        {
        }

        protected override async Task OnStartingUp()
        {
            // Both handlers are attached before the base startup runs, so failures raised during
            // the rest of startup are logged. Application.Current must already exist here.
            Application.Current.DispatcherUnhandledException += HandleDispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += HandleAppDomainUnhandledException;
            await base.OnStartingUp();
        }

        protected override async Task OnStartup()
        {
            // The base startup is started but not awaited yet, so it runs alongside the 2.5 second
            // pause instead of after it.
            var t = base.OnStartup();

            // Keep the loading window displayed a bit longer so that the user gets a
            // (very short) chance to see it.
            await Task.Delay(2500);

            // Closing a window must happen on the UI thread. Single throws if no LoadingWindow is
            // open, or if more than one is.
            await MainThreadDispatcher.InvokeAsyncChecked(() =>
            {
                ((Window)Application.Current.Windows.OfType<LoadingWindow>().Single()).Close();
            });

            // Awaiting here surfaces any exception from the base startup, but only after the pause
            // has ended and the loading window has been closed.
            await t;
        }

        protected override void OnShutdown(bool userInitiatedShutdown)
        {
            // A shutdown the user did not start returns at once, without logging and without
            // calling Application.Shutdown.
            if (!userInitiatedShutdown)
                return;

            Log.Info("Application shutdown.", feature: LogAspect.APIUsage);
            Application.Current.Shutdown();
        }

        private void HandleUnhandledException(Exception ex)
        {
            try
            {
                // Cancellations are treated as expected and are never logged.
                if (ex is OperationCanceledException)
                    return;

                // These three exception shapes are skipped only while a debugger is attached.
                // Without a debugger they are logged like any other exception.
                if (Guard.IsDebuggerAttached &&
                    // WPF suppresses duplicate binding errors by default, but this setting seems to be
                    // reset periodically. For now, we'll just ignore this exception if the debugger is attached
                    (ex is ResourceReferenceKeyNotFoundException ||
                     (ex is InvalidOperationException && ex.Message.StartsWith("The visual tree has been changed")) ||
                     ex is Win32Exception {HResult: -2147467259, Message: "The parameter is incorrect"}))
                {
                    return;
                }

                Log.Handle(ex, LogAspect.UIFailure | LogAspect.APIUsage);
            }
            catch (Exception exHandling)
            {
                // If handling or logging throws, the new exception is logged in its place. A
                // failure in this second call is not caught.
                Log.Handle(exHandling, LogAspect.UIFailure | LogAspect.APIUsage);
            }
        }

        private void HandleAppDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            try
            {
                // Exceptions that end the process are noted and then logged like any other.
                if (e.IsTerminating)
                    Log.Info("Unhandled exception is terminating the process.");

                // The cases are tried in order. An Exception goes through the shared filter, and a
                // string is logged as-is. Any other non-null object with non-blank text is logged
                // by its ToString. A null object falls through to the default, which logs the
                // event args instead.
                switch (e.ExceptionObject)
                {
                    case Exception ex:
                        HandleUnhandledException(ex);
                        break;
                    case string s:
                        Log.Error(s, LogAspect.UIFailure | LogAspect.APIUsage);
                        break;
                    case not null when !string.IsNullOrWhiteSpace(e.ExceptionObject.ToString()):
                        Log.Error(e.ExceptionObject.ToString(), LogAspect.UIFailure | LogAspect.APIUsage);
                        break;
                    default:
                        Log.Error(e.ToString(), LogAspect.UIFailure | LogAspect.APIUsage);
                        break;
                }
            }
            catch (Exception exHandling)
            {
                // A failure while logging is itself logged once. A failure in that call is not
                // caught.
                Log.Handle(exHandling, LogAspect.UIFailure | LogAspect.APIUsage);
            }
        }

        private void HandleDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            // Marking the exception handled stops WPF from ending the application on a UI-thread
            // exception. The exception is then logged, not rethrown.
            e.Handled = true;
            HandleUnhandledException(e.Exception);
        }

        /// <summary>
        /// The cast throws InvalidCastException if the base service does not implement
        /// IWindowsSystemInfo.
        /// </summary>
        protected IWindowsSystemInfo SystemInfo => (IWindowsSystemInfo)base.SystemInfo;

    }

}
