// Stand-in for MvvmCross (not served by the package registry): a view and the view model it shows.
using MvvmCross.Base;
using MvvmCross.Binding.BindingContext;
using MvvmCross.ViewModels;

namespace MvvmCross.Views;

public interface IMvxView : IMvxDataConsumer, IMvxBindingContextOwner
{
    IMvxViewModel ViewModel { get; set; }
}

public interface IMvxView<TViewModel> : IMvxView where TViewModel : class, IMvxViewModel
{
    new TViewModel ViewModel { get; set; }
}
