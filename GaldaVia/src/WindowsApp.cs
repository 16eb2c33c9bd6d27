/*
 * The WPF application class. OnStartup stops a 32-bit process and shows the loading window as the
 * start page. ApplicationInitialized binds the notifier to the UI dispatcher. App start runs on a
 * pool thread, and if it fails, the error is shown on the UI thread and the process ends.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using MvvmCross.ViewModels;
using OblaRo.Commands;
using OblaRo.Extensions;
using OblaRo.Media;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.Utils;

namespace OblaRo;

public class WindowsApp<TSetup, TAppContext> : MvxApplication<TSetup, App<TAppContext>>
	where TAppContext : class, IAppContext
	where TSetup : SetupBase<TAppContext>, new()
{
	protected override void OnStartup(StartupEventArgs e)
	{
		// IntPtr.Size is 4 only in a 32-bit process, so the message and exit code 1 come before
		// any MvvmCross setup.
		if (IntPtr.Size == 4)
		{
			var platform = Globals.Platform.Runtime.GetName();
			MessageBox.Show("OblaRo can't start because this version does not work on a 32-bit operating system. OblaRo will now close." + Str.Nl2 +  " " + platform);
			Environment.Exit(1);
		}

		StartupUri = new Uri("pack://application:,,,/GaldaVia;component/Controls/LoadingWindow.xaml", UriKind.Absolute);
		base.OnStartup(e);
	}

	public override void ApplicationInitialized()
	{
		// This binds notifications to the dispatcher of the application's UI thread.
		Notifier.Initialize(new WpfDispatcher(Dispatcher));
		base.ApplicationInitialized();
	}

	protected override void RunAppStart(object? hint = null)
	{
		// Running on a pool thread keeps the UI thread free to show the loading window while app
		// start proceeds.
		Task.Run(RunStartup).HandleFaulted();
	}

	async Task RunStartup()
	{
		var appStart = MvvmCross.Mvx.IoCProvider.Resolve<IMvxAppStart>();
		// If app start has already run, nothing is done, not even logging.
		if (!appStart.IsStarted)
		{
			try
			{
				Log.Info("Running AppStart.", LogAspect.App_Lifecycle);
				await appStart.StartAsync();
			}
			catch (Exception ex)
			{
				Window? owner = null;
				// Window access and the message box have to run on the UI thread, so the error
				// handling is marshalled through the dispatcher.
				await Dispatcher.InvokeAsync(() =>	// Thread-safety.
				{
					try
					{
						// Topmost is lost when popping up a starting window.
						foreach (var w in Windows.OfType<Window>())
						{
							// The first window found becomes the owner of the error box, and every
							// window loses Topmost so the box can show above them.
							if (owner == null)
								owner = w;
							w.Topmost = false;
						}
					}
					catch (Exception) { }

					Guard.Break();
					MessageBox.Show(owner, ex.Message, "Error");
					// The process ends with code 0 even though startup failed.
					Environment.Exit(0);			// Kill the app and any remaining processes.
				});
			}
			Log.Info("AppStart Complete.", LogAspect.App_Lifecycle);
		}
	}
}
