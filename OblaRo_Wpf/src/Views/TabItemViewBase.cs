/*
 * Generic base that lets a WPF TabItem act as an MvvmCross view for a TViewModel. Binding context
 * and loaded state come from a ViewBinder made in the constructor. The explicit IHasViewModel and
 * IMvxView properties and the public ViewModel all read and write through ViewHelper, so they stay
 * in agreement. The explicit events, Visibility and DataContext expose the TabItem's own members,
 * and the three virtual hooks are empty for subclasses to override.
 */
namespace OblaRo.Views
{
    using System.Windows;

    using MvvmCross.Base;
    using MvvmCross.Binding.BindingContext;
    using MvvmCross.ViewModels;
    using MvvmCross.Views;
    using MvvmCross.Platforms.Wpf.Views;
    using OblaRo.ViewModels;
    using System.Windows.Controls;

    public class TabItemViewBase<TViewModel> : TabItem, IWpfView<TViewModel>, IWpfView
        where TViewModel : class, IViewModel
    {
        private readonly ViewBinder _binder;

        public TabItemViewBase()
        {
            // Bind runs in the constructor, so _binder is set before BindingContext or
            // IsViewLoaded can be read.
            _binder = ViewBinder.Bind<TViewModel>(this);
        }

        public override string ToString()
        {
            return ViewHelper.ToString(this);
        }

        public virtual void OnViewModelAttached(TViewModel viewModel)
        {
        }

        public virtual void OnLoaded()
        {
        }

        public virtual void OnUnloaded()
        {
        }

        IMvxBindingContext IMvxBindingContextOwner.BindingContext
        {
            get => _binder.BindingContext;
            set => _binder.BindingContext = value;
        }

        IViewModel IHasViewModel.ViewModel
        {
            get
            {
                // Casts to TViewModel: GetViewModel must return null or a TViewModel, or the cast
                // throws InvalidCastException.
                return (TViewModel)ViewHelper.GetViewModel(this);
            }

            set
            {
                ViewHelper.SetViewModel(value, this);
            }
        }

        IMvxViewModel IMvxView.ViewModel
        {
            get
            {
                return (TViewModel)ViewHelper.GetViewModel(this);
            }

            set
            {
                ViewHelper.SetViewModel(value, this);
            }
        }

        public TViewModel ViewModel
        {
            get { return (TViewModel)ViewHelper.GetViewModel(this); }
            set { ViewHelper.SetViewModel(value, this); }
        }

        public bool IsViewLoaded => _binder.IsViewLoaded;

        event RoutedEventHandler IWpfView.Loaded
        {
            // Each explicit event forwards add and remove to the TabItem's base routed event, so
            // handlers attach to the real event.
            add => base.Loaded += value;
            remove => base.Loaded -= value;
        }

        event RoutedEventHandler IWpfView.Unloaded
        {
            add => base.Unloaded += value;
            remove => base.Unloaded -= value;
        }

        event DependencyPropertyChangedEventHandler IWpfView.DataContextChanged
        {
            add => base.DataContextChanged += value;
            remove => base.DataContextChanged -= value;
        }

        Visibility IWpfView.Visibility => base.Visibility;

        object IMvxDataConsumer.DataContext { get => base.DataContext; set => base.DataContext = value; }

        object IHasViewModel.DataContext { get => base.DataContext; set => base.DataContext = value; }
    }
}
