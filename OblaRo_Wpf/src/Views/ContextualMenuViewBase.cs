/*
 * Lets a WPF ContextMenu act as an MvvmCross view. The ViewBinder made in the constructor holds
 * the binding context and the loaded state. All three ViewModel accessors read and write through
 * ViewHelper, so every interface sees the same model. The explicit interface events and
 * DataContext members forward to the ContextMenu's own members.
 */
using MvvmCross;
using MvvmCross.Binding.BindingContext;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using MvvmCross.Platforms.Wpf.Views;
using OblaRo.Auditing;
using OblaRo.Diagnostics;
using OblaRo.Services;
using OblaRo.ViewModels;

namespace OblaRo.Views
{
    public abstract class ContextualMenuViewBase<TViewModel> :
        ContextMenu, IWpfView<TViewModel>
        where TViewModel : class, IViewModel
    {
        /// <summary>
        /// Created once per instance in the constructor and never replaced; BindingContext and
        /// IsViewLoaded both read from it.
        /// </summary>
        private readonly ViewBinder _binder;

        protected ContextualMenuViewBase() : base()
        {
            _binder = ViewBinder.Bind<TViewModel>(this);
        }

        public override string ToString()
        {
            return ViewHelper.ToString<TViewModel>(this);
        }

        /// <summary>
        /// Empty hook for subclasses; the base class does nothing when a view model is attached.
        /// </summary>
        public virtual void OnViewModelAttached(TViewModel viewModel)
        {

        }

        /// <summary>
        /// Empty hook for subclasses to run code when the menu loads.
        /// </summary>
        public virtual void OnLoaded()
        {

        }

        /// <summary>
        /// Empty hook for subclasses to run code when the menu unloads.
        /// </summary>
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
            get => ViewHelper.GetViewModel<TViewModel>(this);
            set => ViewHelper.SetViewModel(value, this);
        }

        /// <summary>
        /// MvvmCross resolves the view model through this interface, so it must use the same
        /// ViewHelper store as the typed property below.
        /// </summary>
        MvvmCross.ViewModels.IMvxViewModel MvvmCross.Views.IMvxView.ViewModel
        {
            get => ViewHelper.GetViewModel<TViewModel>(this);
            set => ViewHelper.SetViewModel(value, this);
        }

        /// <summary>
        /// The typed getter asks ViewHelper for a TViewModel, so code using this property needs no
        /// cast.
        /// </summary>
        public TViewModel ViewModel
        {
            get => ViewHelper.GetViewModel<TViewModel>(this);
            set => ViewHelper.SetViewModel(value, this);
        }

        public bool IsViewLoaded => _binder.IsViewLoaded;

        event RoutedEventHandler IWpfView.Loaded
        {
            add { base.Loaded += value; }
            remove { base.Loaded -= value; }
        }
        event RoutedEventHandler IWpfView.Unloaded
        {
            add { base.Unloaded += value; }
            remove { base.Unloaded -= value; }
        }
        event DependencyPropertyChangedEventHandler IWpfView.DataContextChanged
        {
            add { base.DataContextChanged += value; }
            remove { base.DataContextChanged -= value; }
        }
        /// <summary>
        /// Read-only here; the interface only exposes the ContextMenu's current Visibility.
        /// </summary>
        Visibility IWpfView.Visibility => base.Visibility;

        object MvvmCross.Base.IMvxDataConsumer.DataContext
        {
            get => base.DataContext;
            set => base.DataContext = value;
        }

        object IHasViewModel.DataContext
        {
            get => base.DataContext;
            set => base.DataContext = value;
        }
    }
}
