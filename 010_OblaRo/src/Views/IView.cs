using MvvmCross.Views;
using OblaRo.ViewModels;

namespace OblaRo.Views;

public interface IView<TViewModel> : IView
    where TViewModel : class, IViewModel
{
    /// <summary>
    /// Typed view model, restricted to classes implementing IViewModel.
    /// </summary>
    TViewModel ViewModel { get; set; }
}
