namespace OblaRo.Views
{
  using MvvmCross.Base;
  using System.Windows;
  using System.Windows.Controls;
  using MvvmCross.Platforms.Wpf.Presenters.Attributes;
  using MvvmCross.Platforms.Wpf.Views;
  using OblaRo.ViewModels;
  using MvvmCross.Views;

  /// <summary>
  /// Presentation-only base class for a scrolling <see cref="IWpfView{TViewModel}"/> container.  Controls
  /// can be hosted in any <see cref="ScrollViewer"/>.
  /// </summary>
  /// <typeparam name="TViewModel">Type of <see cref="IViewModel"/>.</typeparam>
  [MvxContentPresentation]
  public class ScrollingViewBase<TViewModel> : ScrollViewer, IWpfView<TViewModel> where TViewModel : class, IViewModel
  {
    //--------------------------------------------------------------------------------
    // PRIVATE MEMBERS
    //--------------------------------------------------------------------------------

#pragma warning disable 1591

    readonly ViewBinder _binder;

#pragma warning restore 1591

    /// <summary>
    /// Constructor
    /// </summary>
    public ScrollingViewBase() : base()
    {
      // BindingContext and IsViewLoaded both read through the binder, so it must exist before
      // MvvmCross binds or queries the view.
      _binder = ViewBinder.Bind<TViewModel>(this);
    }

    /// <summary>
    /// The current <see cref="IViewModel"/>.
    /// </summary>
    public TViewModel ViewModel
    {
      get => ViewHelper.GetViewModel<TViewModel>(this);
      // TViewModel is only constrained to IViewModel. A value that does not also implement
      // IMvxViewModel makes this cast throw InvalidCastException.
      set => ViewHelper.SetViewModel((MvvmCross.ViewModels.IMvxViewModel)value, this);
    }

    //--------------------------------------------------------------------------------
    // PUBLIC METHODS
    //--------------------------------------------------------------------------------

    /// <summary>
    /// Returns the string representation of the view
    /// </summary>
    /// <returns></returns>
    public override string ToString()
    {
      return ViewHelper.ToString<TViewModel>(this);
    }

    /// <summary>
    /// Callback when the view model is attached.
    /// </summary>
    /// <param name="viewModel">The view model instance.</param>
    public virtual void OnViewModelAttached(TViewModel viewModel)
    {
    }

    /// <summary>
    /// Handles <see cref="ISupportsViewLifecycle"/>.
    /// </summary>
    public virtual void OnLoaded() { }

    /// <summary>
    /// Handles <see cref="ISupportsViewLifecycle"/>.
    /// </summary>
    public virtual void OnUnloaded() { }

    //--------------------------------------------------------------------------------
    // IWpfView
    //--------------------------------------------------------------------------------

    MvvmCross.Binding.BindingContext.IMvxBindingContext MvvmCross.Binding.BindingContext.IMvxBindingContextOwner.BindingContext
    {
      get => _binder.BindingContext;
      set => _binder.BindingContext = value;
    }

    /// <summary>
    /// Both interface views of ViewModel go through ViewHelper, the same as the typed property, so
    /// every path reads and writes one stored view model.
    /// </summary>
    IViewModel IHasViewModel.ViewModel
    {
      get => this.ViewModel;
      set => ViewHelper.SetViewModel(value, this);
    }

    MvvmCross.ViewModels.IMvxViewModel IMvxView.ViewModel
    {
      get => this.ViewModel;
      set => ViewHelper.SetViewModel(value, this);
    }

    /// <summary>
    /// IWpfView.Loaded
    /// </summary>
    event RoutedEventHandler IWpfView.Loaded
    {
      // Lifecycle events forward to the ScrollViewer's own routed events, so MvvmCross observes
      // this element's real load and unload.
      add { base.Loaded += value; }
      remove { base.Loaded -= value; }
    }

    /// <summary>
    /// IWpfView.Unloaded
    /// </summary>
    event RoutedEventHandler IWpfView.Unloaded
    {
      add { base.Unloaded += value; }
      remove { base.Unloaded -= value; }
    }

    /// <summary>
    /// IWpfView.DataContextChanged
    /// </summary>
    event DependencyPropertyChangedEventHandler IWpfView.DataContextChanged
    {
      add { base.DataContextChanged += value; }
      remove { base.DataContextChanged -= value; }
    }

    /// <summary>
    /// IWpfView.Visibility
    /// </summary>
    Visibility IWpfView.Visibility
    {
      // Read-only through the interface. Visibility is changed only on the element itself.
      get => base.Visibility;
    }

    /// <summary>
    /// IMvxDataConsumer.DataContext
    /// </summary>
    object IMvxDataConsumer.DataContext
    {
      // This and IHasViewModel.DataContext map to the one FrameworkElement.DataContext, so setting
      // either changes both.
      get => base.DataContext;
      set => base.DataContext = value;
    }

    /// <summary>
    /// IHasViewModel.DataContext
    /// </summary>
    object IHasViewModel.DataContext
    {
      get => base.DataContext;
      set => base.DataContext = value;
    }

    /// <summary>
    /// Gets if the view is loaded.
    /// </summary>
    public bool IsViewLoaded => _binder.IsViewLoaded;
  }
}
