// Stand-in for MvvmCross (not served by the package registry): the WPF application that runs the setup, then the app start.
using System.Windows;
using System.Windows.Threading;
using MvvmCross.Platforms.Wpf.Core;

namespace MvvmCross.ViewModels;

public abstract class MvxApplication<TSetup, TApp> : Application
    where TSetup : MvxWpfSetup<TApp>, new()
    where TApp : MvxApplication, new()
{
    /// <summary>The setup runs once startup has made the first window (StartupUri's), the presenter's root.</summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        Dispatcher.BeginInvoke(new Action(ApplicationInitialized), DispatcherPriority.Loaded);
    }

    public virtual void ApplicationInitialized()
    {
        new TSetup().Initialize(Dispatcher, MainWindow);
        RunAppStart();
    }

    protected virtual async void RunAppStart(object? hint = null)
    {
        var appStart = Mvx.IoCProvider.Resolve<IMvxAppStart>();
        if (!appStart.IsStarted)
            await appStart.StartAsync(hint);
    }
}
