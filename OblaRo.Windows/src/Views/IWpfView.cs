using System.Windows;

using MvvmCross.Platforms.Wpf.Views;

using OblaRo.ViewModels;

namespace OblaRo.Windows.Views
{
  /// <summary>
  /// Defines base view for all OBLARO WPF views - code behind type.
  /// </summary>
  /// <seealso cref="MvvmCross.Platforms.Wpf.Views.IMvxWpfView" />
  /// <seealso cref="OblaRo.Windows.Views.IWpfView" />
  /// <seealso cref="OblaRo.Windows.Views.IHasViewModel" />
  public interface IWpfView : global::OblaRo.Views.IView, MvvmCross.Platforms.Wpf.Views.IMvxWpfView, global::OblaRo.Windows.Views.IHasViewModel
  {
    #region Events

    /// <summary>
    /// Occurs when [loaded].
    /// </summary>
    event RoutedEventHandler Loaded;

    /// <summary>
    /// Occurs when [unloaded].
    /// </summary>
    event RoutedEventHandler Unloaded;

    /// <summary>
    /// Occurs when [data context changed].
    /// </summary>
    event DependencyPropertyChangedEventHandler DataContextChanged;

    #endregion

    #region Properties

    /// <summary>
    /// Gets a value indicating whether this instance is view loaded.
    /// </summary>
    /// <value>
    /// <c>true</c> if this instance is view loaded; otherwise, <c>false</c>.
    /// </value>
    bool IsViewLoaded { get; }

    /// <summary>
    /// Gets the visibility.
    /// </summary>
    Visibility Visibility { get; }

    #endregion
  }

  /// <summary>
  /// Defines base view with <see cref="IViewModel"/> reference for all OBLARO WPF views - code behind type.
  /// </summary>
  /// <typeparam name="TViewModel">The type of the view model.</typeparam>
  /// <seealso cref="OblaRo.Windows.Views.IWpfView" />
  /// <seealso cref="OblaRo.Windows.Views.IWpfView{TViewModel}" />
  /// <seealso cref="OblaRo.Windows.Views.IHasViewModel" />
  public interface IWpfView<TViewModel> : IWpfView, global::OblaRo.Views.IView<TViewModel>, MvvmCross.Views.IMvxView<TViewModel>, global::OblaRo.Windows.Views.IHasViewModel<TViewModel> where TViewModel : class, IViewModel
  {
    #region Properties

    /// <summary>
    /// Gets or sets the ViewModel.
    /// </summary>
    /// <value>
    /// The ViewModel.
    /// </value>
    new TViewModel ViewModel { get; set; }

    #endregion

    #region Methods

    /// <summary>
    /// Called when [view model attached].
    /// </summary>
    /// <param name="viewModel">The view model.</param>
    void OnViewModelAttached(TViewModel viewModel);

    /// <summary>
    /// Called when [loaded].
    /// </summary>
    void OnLoaded();

    /// <summary>
    /// Called when [unloaded].
    /// </summary>
    void OnUnloaded();

    #endregion
  }
}
