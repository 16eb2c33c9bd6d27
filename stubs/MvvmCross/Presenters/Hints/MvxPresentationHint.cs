// Stand-in for MvvmCross (not served by the package registry): a change the presenter is asked to make.
using MvvmCross.ViewModels;

namespace MvvmCross.Presenters.Hints;

public abstract class MvxPresentationHint
{
}

/// <summary>Asks the presenter to close the view of a view model.</summary>
public class MvxClosePresentationHint : MvxPresentationHint
{
    public MvxClosePresentationHint(IMvxViewModel viewModelToClose)
    {
        ViewModelToClose = viewModelToClose;
    }

    public IMvxViewModel ViewModelToClose { get; }
}
