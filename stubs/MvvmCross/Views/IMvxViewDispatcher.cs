// Stand-in for MvvmCross (not served by the package registry): hands presenter work to the UI thread.
using MvvmCross.Presenters.Hints;
using MvvmCross.ViewModels;

namespace MvvmCross.Views;

public interface IMvxViewDispatcher
{
    Task<bool> ShowViewModel(MvxViewModelRequest request);

    Task<bool> ChangePresentation(MvxPresentationHint hint);
}
