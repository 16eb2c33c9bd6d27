using OblaRo.ViewModels;

namespace OblaRo.Windows.Views
{
  /// <summary>
  /// Provides a view interface for setting and getting the ViewModel.
  /// </summary>
  /// <seealso cref="IHasViewModel{TViewModel}" />
  /// <seealso cref="IHasViewModel" />
  public interface IHasViewModel
  {
    /// <summary>
    /// Gets or sets the ViewModel.
    /// </summary>
    /// <value>
    /// The ViewModel.
    /// </value>
    IViewModel ViewModel { get; set; }

    /// <summary>
    /// Gets or sets the data context.
    /// </summary>
    /// <value>
    /// The data context object.
    /// </value>
    object DataContext { get; set; }
  }

  /// <summary>
  /// Provides a view interface for setting and getting the ViewModel.
  /// </summary>
  /// <typeparam name="TViewModel">The type of the view model.</typeparam>
  /// <seealso cref="IHasViewModel{TViewModel}" />
  /// <seealso cref="IHasViewModel" />
  public interface IHasViewModel<TViewModel> : IHasViewModel where TViewModel : class, IViewModel
  {
    /// <summary>
    /// Gets or sets the ViewModel.
    /// </summary>
    /// <value>
    /// The ViewModel.
    /// </value>
    new TViewModel ViewModel { get; set; }
  }
}
