/*
 * Starts the MvvmCross WPF application by showing a loading window, handing the UI dispatcher to
 * Notifier, and then running the app-start sequence on a thread-pool task. If that sequence
 * throws, the error is shown in a message box and the process exits.
 */
using MvvmCross;
using MvvmCross.Platforms.Wpf.Core;
using MvvmCross.Platforms.Wpf.Views;
using MvvmCross.ViewModels;
using OblaRo.Extensions;
using OblaRo.Services;
using OblaRo.Threading;
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;

namespace OblaRo
{
    public class MacApp<TSetup, TAppContext> : MvxApplication<TSetup, App<TAppContext>>
        where TSetup : SetupBase<TAppContext>, new()
        where TAppContext : class, IAppContext
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            // Startup opens the loading window packed in the DordeMex assembly. It is set before
            // the base call raises the Startup event.
            StartupUri = new System.Uri("pack://application:,,,/DordeMex;component/Controls/LoadingWindow.xaml", System.UriKind.Absolute);
            base.OnStartup(e);
        }

        public override void ApplicationInitialized()
        {
            // Notifier gets the UI-thread dispatcher before the base initialization runs.
            Notifier.Initialize(new WpfDispatcher(this.Dispatcher));
            base.ApplicationInitialized();
        }

        /// <summary>
        /// The start sequence runs off the UI thread and is not awaited; HandleFaulted is attached
        /// for the faulted case.
        /// </summary>
        protected override void RunAppStart(object hint = null) => Task.Run(RunStartup).HandleFaulted();

        private async Task RunStartup()
        {
            var appStartup = Mvx.IoCProvider.Resolve<IMvxAppStart>();

            if (!appStartup.IsStarted)
            {
                try
                {
                    Log.Info("Running AppStart.");
                    await appStartup.StartAsync();
                }
                catch (Exception ex)
                {
                    // The error dialog must run on the UI thread, so it is marshalled through the
                    // dispatcher.
                    await this.Dispatcher.InvokeAsync(() =>
                    {
                        Window owner = null;

                        try
                        {
                            // The first window found becomes the dialog owner, and every window
                            // drops Topmost so the dialog is not hidden behind it. Errors while
                            // walking the windows are swallowed.
                            foreach (var window in Application.Current.Windows.OfType<Window>())
                            {
                                if (owner == null)
                                {
                                    owner = window;
                                }
                                window.Topmost = false;
                            }
                        }
                        catch (Exception)
                        {
                        }
                        
                        Guard.Break();

                        MessageBox.Show(owner, ex.Message, "Error");
                        // Exit ends the process inside this callback, so after a failure neither
                        // the awaiting code nor the finally block continues.
                        System.Environment.Exit(0);
                    });
                }
                finally
                {
                    Log.Info("AppStart Complete.");
                }
            }
        }   //  RunStartup
    }   //   class MacApp
}
