using MvvmCross.Views;
using OblaRo.ViewModels;

namespace OblaRo.Views;

/// <summary>
/// A platform view; its view model is the MvvmCross view's.
/// </summary>
public interface IView : IMvxView
{
}

public interface IView<TViewModel> : IView
    where TViewModel : class, IViewModel
{
    /// <summary>
    /// Typed view model, restricted to classes implementing IViewModel.
    /// </summary>
    TViewModel ViewModel { get; set; }
}
