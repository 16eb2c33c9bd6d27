/*
 * Makes a WPF ContextMenu act as an MvvmCross view for a typed view model. A ViewBinder created in
 * the constructor holds the binding context and the loaded state. ViewHelper handles view-model
 * access, and the explicit interface members forward events and DataContext to the control's own
 * members.
 */
using MvvmCross.Views;
using OblaRo.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace OblaRo.Windows.Views
{
    /// <summary>
    /// A base class for many ContextMenu dialogs.
    /// </summary>
    public abstract class ContextualMenuViewBase<TViewModel> : ContextMenu, IWpfView<TViewModel> where TViewModel : class, IViewModel
    {
        /// <summary>
        /// Created once per instance in the constructor; IsViewLoaded and the binding context are
        /// read through it.
        /// </summary>
        private readonly ViewBinder _binder;

        protected ContextualMenuViewBase()
        {
            _binder = ViewBinder.Bind(this);
        }

        public override string ToString() => ViewHelper.ToString(this);

        #region IView Members

        /// <summary>
        /// Empty hooks that subclasses may override; this base does nothing on attach, load or
        /// unload.
        /// </summary>
        public virtual void OnViewModelAttached(TViewModel viewModel)
        {
        }

        public virtual void OnLoaded()
        {
        }

        public virtual void OnUnloaded()
        {
        }

        #endregion

        #region IView<TViewModel> Members

        MvvmCross.Binding.BindingContext.IMvxBindingContext MvvmCross.Binding.BindingContext.IMvxBindingContextOwner.BindingContext
        {
            get { return _binder.BindingContext; }
            set { _binder.BindingContext = value; }
        }

        /// <summary>
        /// All three ViewModel accessors go through ViewHelper, so the untyped and typed interfaces
        /// see the same stored view model.
        /// </summary>
        IViewModel IHasViewModel.ViewModel
        {
            get { return ViewHelper.GetViewModel(this); }
            set { ViewHelper.SetViewModel(value, this); }
        }
        MvvmCross.ViewModels.IMvxViewModel IMvxView.ViewModel
        {
            get { return ViewHelper.GetViewModel(this); }
            set { ViewHelper.SetViewModel(value, this); }
        }
        public TViewModel ViewModel
        {
            get { return ViewHelper.GetViewModel<TViewModel>(this); }
            set { ViewHelper.SetViewModel(value, this); }
        }

        #endregion

        #region IWpfView Members

        /// <summary>
        /// These explicit events hand subscriptions to the ContextMenu's own routed events, so
        /// IWpfView handlers run on the real Loaded and Unloaded.
        /// </summary>
        event RoutedEventHandler IWpfView.Loaded
        {
            add { Loaded += value; }
            remove { Loaded -= value; }
        }

        event RoutedEventHandler IWpfView.Unloaded
        {
            add { Unloaded += value; }
            remove { Unloaded -= value; }
        }

        event System.Windows.DependencyPropertyChangedEventHandler IWpfView.DataContextChanged
        {
            add { DataContextChanged += value; }
            remove { DataContextChanged -= value; }
        }
        Visibility IWpfView.Visibility => Visibility;

        public bool IsViewLoaded => _binder.IsViewLoaded;

        /// <summary>
        /// Both DataContext accessors read and write the element's DataContext, so the two
        /// interfaces always see the same value.
        /// </summary>
        object MvvmCross.Base.IMvxDataConsumer.DataContext
        {
            get { return DataContext; }
            set { DataContext = value; }
        }
        object IHasViewModel.DataContext
        {
            get { return DataContext; }
            set { DataContext = value; }
        }

        #endregion
    }
}
