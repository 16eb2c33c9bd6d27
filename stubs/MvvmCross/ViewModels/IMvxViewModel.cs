// Stand-in for MvvmCross (not served by the package registry): a view model's lifecycle as the framework and views call it.
namespace MvvmCross.ViewModels;

public interface IMvxViewModel
{
    /// <summary>Called by navigation before the view model is shown, then Initialize.</summary>
    void Prepare();

    Task Initialize();

    /// <summary>The running Initialize, set by navigation.</summary>
    MvxNotifyTask InitializeTask { get; set; }

    void ViewCreated();

    void ViewAppearing();

    void ViewAppeared();

    void ViewDisappearing();

    void ViewDisappeared();

    void ViewDestroy(bool viewFinishing = true);
}

/// <summary>A view model that closes with a result; navigation waits on CloseCompletionSource.</summary>
public interface IMvxViewModelResult<TResult> : IMvxViewModel
{
    TaskCompletionSource<object> CloseCompletionSource { get; set; }
}

/// <summary>Named values handed to a view model.</summary>
public interface IMvxBundle
{
}
