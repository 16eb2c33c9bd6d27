// Stand-in for MvvmCross (not served by the package registry): what navigation asks the presenter to show.
namespace MvvmCross.ViewModels;

public class MvxViewModelRequest
{
    public MvxViewModelRequest(Type viewModelType)
    {
        ViewModelType = viewModelType;
    }

    public Type ViewModelType { get; }
}

/// <summary>A request for a view model that already exists.</summary>
public class MvxViewModelInstanceRequest : MvxViewModelRequest
{
    public MvxViewModelInstanceRequest(IMvxViewModel viewModelInstance)
        : base(viewModelInstance.GetType())
    {
        ViewModelInstance = viewModelInstance;
    }

    public IMvxViewModel ViewModelInstance { get; }
}
