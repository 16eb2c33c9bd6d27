// Stand-in for MvvmCross (not served by the package registry): runs the presenter on the UI thread, whichever thread navigates.
using System.Windows.Threading;
using MvvmCross.Presenters;
using MvvmCross.Presenters.Hints;
using MvvmCross.ViewModels;
using MvvmCross.Views;

namespace MvvmCross.Platforms.Wpf.Views;

public class MvxWpfViewDispatcher : IMvxViewDispatcher
{
    private readonly Dispatcher _dispatcher;
    private readonly IMvxViewPresenter _presenter;

    public MvxWpfViewDispatcher(Dispatcher dispatcher, IMvxViewPresenter presenter)
    {
        _dispatcher = dispatcher;
        _presenter = presenter;
    }

    public Task<bool> ShowViewModel(MvxViewModelRequest request) => OnUiThread(() => _presenter.Show(request));

    public Task<bool> ChangePresentation(MvxPresentationHint hint) => OnUiThread(() => _presenter.ChangePresentation(hint));

    private Task<bool> OnUiThread(Func<Task<bool>> action)
    {
        return _dispatcher.CheckAccess() ? action() : _dispatcher.InvokeAsync(action).Task.Unwrap();
    }
}
