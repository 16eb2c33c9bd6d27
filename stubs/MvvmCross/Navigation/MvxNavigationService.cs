// Stand-in for MvvmCross (not served by the package registry): navigation prepares and initialises a view model, then has its view shown or closed.
using MvvmCross.Presenters.Hints;
using MvvmCross.ViewModels;
using MvvmCross.Views;

namespace MvvmCross.Navigation;

public interface IMvxNavigationService
{
    Task<bool> Navigate(IMvxViewModel viewModel);

    Task<TResult> Navigate<TResult>(IMvxViewModelResult<TResult> viewModel);

    Task<bool> Close(IMvxViewModel viewModel);

    Task<bool> Close<TResult>(IMvxViewModelResult<TResult> viewModel, TResult result);
}

public class MvxNavigationService : IMvxNavigationService
{
    public MvxNavigationService(IMvxViewDispatcher viewDispatcher)
    {
        ViewDispatcher = viewDispatcher;
    }

    protected IMvxViewDispatcher ViewDispatcher { get; }

    /// <summary>
    /// Prepare runs first; Initialize starts before the view is shown, and the navigation ends
    /// when the view is shown and Initialize has finished. False when no view was shown.
    /// </summary>
    public async Task<bool> Navigate(IMvxViewModel viewModel)
    {
        viewModel.Prepare();
        viewModel.InitializeTask = MvxNotifyTask.Create(viewModel.Initialize);

        var shown = await ViewDispatcher.ShowViewModel(new MvxViewModelInstanceRequest(viewModel)).ConfigureAwait(false);
        await viewModel.InitializeTask.Task.ConfigureAwait(false);
        return shown;
    }

    /// <summary>
    /// Ends when the view model is closed, with the result it was closed with; default when it
    /// was not shown or closed without one.
    /// </summary>
    public async Task<TResult> Navigate<TResult>(IMvxViewModelResult<TResult> viewModel)
    {
        var closed = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);
        viewModel.CloseCompletionSource = closed;

        if (!await Navigate((IMvxViewModel)viewModel).ConfigureAwait(false))
            return default!;

        try
        {
            return await closed.Task.ConfigureAwait(false) is TResult result ? result : default!;
        }
        catch (OperationCanceledException)
        {
            return default!;
        }
    }

    public Task<bool> Close(IMvxViewModel viewModel)
    {
        return ViewDispatcher.ChangePresentation(new MvxClosePresentationHint(viewModel));
    }

    public Task<bool> Close<TResult>(IMvxViewModelResult<TResult> viewModel, TResult result)
    {
        // The result reaches the waiting Navigate before the view closes, as a view model may
        // cancel a waiter still pending when its view goes.
        viewModel.CloseCompletionSource?.TrySetResult(result!);
        return Close((IMvxViewModel)viewModel);
    }
}
