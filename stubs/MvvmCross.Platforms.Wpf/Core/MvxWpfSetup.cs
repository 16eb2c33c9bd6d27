// Stand-in for MvvmCross (not served by the package registry): the setup's WPF steps: presenter, view loader, UI-thread dispatcher.
using System.Windows.Controls;
using System.Windows.Threading;
using MvvmCross.Core;
using MvvmCross.Platforms.Wpf.Presenters;
using MvvmCross.Platforms.Wpf.Views;
using MvvmCross.ViewModels;
using MvvmCross.Views;

namespace MvvmCross.Platforms.Wpf.Core;

public abstract class MvxWpfSetup<TApp> : MvxSetup where TApp : MvxApplication, new()
{
    private Dispatcher _dispatcher = null!;
    private ContentControl _root = null!;

    /// <param name="root">The app's first window, where content views go.</param>
    public void Initialize(Dispatcher uiDispatcher, ContentControl root)
    {
        _dispatcher = uiDispatcher;
        _root = root;
        Initialize();
    }

    protected abstract IMvxWpfViewPresenter CreateViewPresenter(ContentControl root);

    protected override IMvxViewDispatcher CreateViewDispatcher()
    {
        Mvx.IoCProvider.RegisterSingleton<IMvxWpfViewLoader>(new MvxWpfViewLoader());
        var presenter = CreateViewPresenter(_root);
        return new MvxWpfViewDispatcher(_dispatcher, presenter);
    }

    protected override MvxApplication CreateApp() => new TApp();
}
