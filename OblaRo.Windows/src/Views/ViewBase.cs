/*
 * Three WPF view bases, over a TabItem, a ScrollViewer and a UserControl, implement
 * IWpfView<TViewModel> with matching member bodies, so any of these controls can host a typed view
 * model. Each creates a ViewBinder in its constructor and keeps its binding context and loaded
 * state there. View model reads go through GetViewModel on IHasViewModel<TViewModel> and writes
 * through ViewHelper.SetViewModel, while both DataContext interfaces and the Loaded, Unloaded and
 * DataContextChanged events forward to the control's own WPF members. ViewAutomationPeer lets a
 * UserControl report a control type chosen by its caller.
 */
using System;
using System.Windows;
using MvvmCross;
using MvvmCross.Platforms.Wpf.Views;
using OblaRo.ViewModels;

namespace OblaRo.Windows.Views
{
	/// <summary>
	/// View Base
	/// </summary>
	/// <typeparam name="TViewModel">ViewModel Type</typeparam>
	public class TabItemViewBase<TViewModel> : System.Windows.Controls.TabItem, IWpfView<TViewModel> where TViewModel : class, IViewModel
	{
		/// <summary>
		/// Readonly and set once in the constructor, so every BindingContext and IsViewLoaded
		/// access reaches the same binder for this view's whole lifetime.
		/// </summary>
		private readonly ViewBinder _binder;

		/// <summary>
		/// Initializes a new instance of the <see cref="TabItemViewBase{TViewModel}" /> class.
		/// </summary>
		public TabItemViewBase()
		{
			// A base constructor runs before a derived constructor's body, so the binder already
			// exists when a derived view calls InitializeComponent.
			_binder = ViewBinder.Bind(this);
		}

		/// <summary>
		/// Replaces the control's default text with whatever ViewHelper.ToString produces for this
		/// view.
		/// </summary>
		public override string ToString()
		{
			return ViewHelper.ToString(this);
		}

		/// <summary>
		/// Empty virtual members; derived views override only the ones they need, and the base does
		/// nothing for the rest.
		/// </summary>
		public virtual void OnViewModelAttached(TViewModel viewModel)
		{
		}

		/// <summary>
		/// Called when [loaded].
		/// </summary>
		public virtual void OnLoaded()
		{
		}

		/// <summary>
		/// Called when [unloaded].
		/// </summary>
		public virtual void OnUnloaded()
		{
		}

		#region IHasViewModel
		#region ViewModel
		/// <summary>
		/// The non-generic interface, the MvvmCross IMvxView member and the public typed property
		/// all read through the same GetViewModel call and write through the same
		/// ViewHelper.SetViewModel call, so each takes one shared path.
		/// </summary>
		IViewModel IHasViewModel.ViewModel
		{
			get
			{
				// Casting this to IHasViewModel<TViewModel> makes GetViewModel resolve against the
				// generic interface.
				return (this as IHasViewModel<TViewModel>).GetViewModel();
			}
			set
			{
				ViewHelper.SetViewModel(value, this);
			}
		}

		MvvmCross.ViewModels.IMvxViewModel MvvmCross.Views.IMvxView.ViewModel
		{
			get
			{
				// The explicit cast throws InvalidCastException when the view model does not
				// implement IMvxViewModel; a null view model stays null.
				return (MvvmCross.ViewModels.IMvxViewModel)(this as IHasViewModel<TViewModel>).GetViewModel();
			}
			set
			{
				ViewHelper.SetViewModel(value, this);
			}
		}

		/// <summary>
		/// Public typed entry point; setting it goes through the same ViewHelper.SetViewModel route
		/// as the interface setters.
		/// </summary>
		public TViewModel ViewModel
		{
			get
			{
				return (this as IHasViewModel<TViewModel>).GetViewModel();
			}
			set
			{
				ViewHelper.SetViewModel(value, this);
			}
		}
		#endregion

		#region DataContext
		/// <summary>
		/// Both interface DataContext members forward to the WPF DataContext, so a set through
		/// either one raises the control's DataContextChanged and is inherited by child elements in
		/// the usual WPF way.
		/// </summary>
		object IHasViewModel.DataContext
		{
			get
			{
				return this.DataContext;
			}
			set
			{
				this.DataContext = value;
			}
		}

		object MvvmCross.Base.IMvxDataConsumer.DataContext
		{
			get
			{
				return this.DataContext;
			}
			set
			{
				this.DataContext = value;
			}
		}
		#endregion
		#endregion

		#region IView
		/// <summary>
		/// MvvmCross bindings for this view use the context held by the binder, not state stored on
		/// the control.
		/// </summary>
		MvvmCross.Binding.BindingContext.IMvxBindingContext MvvmCross.Binding.BindingContext.IMvxBindingContextOwner.BindingContext
		{
			get
			{
				return _binder.BindingContext;
			}
			set
			{
				_binder.BindingContext = value;
			}
		}

		/// <summary>
		/// Reports the binder's notion of loaded, not FrameworkElement.IsLoaded.
		/// </summary>
		public bool IsViewLoaded => _binder.IsViewLoaded;
		#endregion

		#region IWpfView
		/// <summary>
		/// The interface accessors add and remove handlers on the control's own routed event, so a
		/// handler removed through the interface is the one that was added through it.
		/// </summary>
		event RoutedEventHandler IWpfView.Loaded
		{
			add
			{
				this.Loaded += value;
			}
			remove
			{
				this.Loaded -= value;
			}
		}

		event RoutedEventHandler IWpfView.Unloaded
		{
			add
			{
				this.Unloaded += value;
			}
			remove
			{
				this.Unloaded -= value;
			}
		}

		/// <summary>
		/// Exposed so consumers holding only IWpfView can see view model swaps made through
		/// DataContext.
		/// </summary>
		event DependencyPropertyChangedEventHandler IWpfView.DataContextChanged
		{
			add
			{
				this.DataContextChanged += value;
			}
			remove
			{
				this.DataContextChanged -= value;
			}
		}

		/// <summary>
		/// Read-only pass-through of the control's Visibility for interface consumers.
		/// </summary>
		Visibility IWpfView.Visibility => this.Visibility;
		#endregion
	}

	/// <summary>
	/// View Base
	/// </summary>
	/// <typeparam name="TViewModel">ViewModel Type</typeparam>
	[MvvmCross.Platforms.Wpf.Presenters.Attributes.MvxContentPresentationAttribute]
	public class ScrollingViewBase<TViewModel> : System.Windows.Controls.ScrollViewer, IWpfView<TViewModel> where TViewModel : class, IViewModel
	{
		/// <summary>
		/// Plays the same role as in the TabItem base; this class differs only in its ScrollViewer
		/// base and in carrying MvxContentPresentationAttribute, which the MvvmCross WPF presenter
		/// reads to show the view as content.
		/// </summary>
		private readonly ViewBinder _binder;

		/// <summary>
		/// Initializes a new instance of the <see cref="ScrollingViewBase{TViewModel}" /> class.
		/// </summary>
		public ScrollingViewBase()
		{
			// Runs before any derived constructor body, as in the TabItem base.
			_binder = ViewBinder.Bind(this);
		}

		public override string ToString()
		{
			return ViewHelper.ToString(this);
		}

		public virtual void OnViewModelAttached(TViewModel viewModel)
		{
		}

		/// <summary>
		/// Called when [loaded].
		/// </summary>
		public virtual void OnLoaded()
		{
		}

		/// <summary>
		/// Called when [unloaded].
		/// </summary>
		public virtual void OnUnloaded()
		{
		}

		#region IHasViewModel
		#region ViewModel
		IViewModel IHasViewModel.ViewModel
		{
			get
			{
				return (this as IHasViewModel<TViewModel>).GetViewModel();
			}
			set
			{
				ViewHelper.SetViewModel(value, this);
			}
		}

		MvvmCross.ViewModels.IMvxViewModel MvvmCross.Views.IMvxView.ViewModel
		{
			get
			{
				// A view model that does not implement IMvxViewModel makes this getter throw
				// InvalidCastException.
				return (MvvmCross.ViewModels.IMvxViewModel)(this as IHasViewModel<TViewModel>).GetViewModel();
			}
			set
			{
				ViewHelper.SetViewModel(value, this);
			}
		}

		public TViewModel ViewModel
		{
			get
			{
				return (this as IHasViewModel<TViewModel>).GetViewModel();
			}
			set
			{
				ViewHelper.SetViewModel(value, this);
			}
		}
		#endregion

		#region DataContext
		/// <summary>
		/// Both DataContext paths write the same WPF property, so MvvmCross and IHasViewModel
		/// callers stay in step.
		/// </summary>
		object IHasViewModel.DataContext
		{
			get
			{
				return this.DataContext;
			}
			set
			{
				this.DataContext = value;
			}
		}

		object MvvmCross.Base.IMvxDataConsumer.DataContext
		{
			get
			{
				return this.DataContext;
			}
			set
			{
				this.DataContext = value;
			}
		}
		#endregion
		#endregion

		#region IView
		MvvmCross.Binding.BindingContext.IMvxBindingContext MvvmCross.Binding.BindingContext.IMvxBindingContextOwner.BindingContext
		{
			get
			{
				return _binder.BindingContext;
			}
			set
			{
				_binder.BindingContext = value;
			}
		}

		public bool IsViewLoaded => _binder.IsViewLoaded;
		#endregion

		#region IWpfView
		event RoutedEventHandler IWpfView.Loaded
		{
			add
			{
				this.Loaded += value;
			}
			remove
			{
				this.Loaded -= value;
			}
		}

		event RoutedEventHandler IWpfView.Unloaded
		{
			add
			{
				this.Unloaded += value;
			}
			remove
			{
				this.Unloaded -= value;
			}
		}

		event DependencyPropertyChangedEventHandler IWpfView.DataContextChanged
		{
			add
			{
				this.DataContextChanged += value;
			}
			remove
			{
				this.DataContextChanged -= value;
			}
		}

		Visibility IWpfView.Visibility => this.Visibility;
		#endregion
	}

	/// <summary>
	/// View Base
	/// </summary>
	/// <typeparam name="TViewModel">ViewModel Type</typeparam>
	public class ViewBase<TViewModel> : System.Windows.Controls.UserControl, IWpfView<TViewModel> where TViewModel : class, IViewModel
	{
		/// <summary>
		/// The UserControl variant adds a settable Identifier string, which nothing in these
		/// classes reads; its other members match the two bases above.
		/// </summary>
		private readonly ViewBinder _binder;

		/// <summary>
		/// Initializes a new instance of the <see cref="ViewBase{TViewModel}" /> class.
		/// </summary>
		public ViewBase()
		{
			_binder = ViewBinder.Bind(this);
		}

		public override string ToString()
		{
			return ViewHelper.ToString(this);
		}

		public string Identifier { get; set; }

		public virtual void OnViewModelAttached(TViewModel viewModel)
		{
		}

		/// <summary>
		/// Called when [loaded].
		/// </summary>
		public virtual void OnLoaded()
		{
		}

		/// <summary>
		/// Called when [unloaded].
		/// </summary>
		public virtual void OnUnloaded()
		{
		}

		#region IHasViewModel
		#region ViewModel
		IViewModel IHasViewModel.ViewModel
		{
			get
			{
				return (this as IHasViewModel<TViewModel>).GetViewModel();
			}
			set
			{
				ViewHelper.SetViewModel(value, this);
			}
		}

		MvvmCross.ViewModels.IMvxViewModel MvvmCross.Views.IMvxView.ViewModel
		{
			get
			{
				// The same cast rule as the other bases applies: a non-IMvxViewModel view model
				// throws here.
				return (MvvmCross.ViewModels.IMvxViewModel)(this as IHasViewModel<TViewModel>).GetViewModel();
			}
			set
			{
				ViewHelper.SetViewModel(value, this);
			}
		}

		public TViewModel ViewModel
		{
			get
			{
				return (this as IHasViewModel<TViewModel>).GetViewModel();
			}
			set
			{
				ViewHelper.SetViewModel(value, this);
			}
		}
		#endregion

		#region DataContext
		object IHasViewModel.DataContext
		{
			get
			{
				return this.DataContext;
			}
			set
			{
				this.DataContext = value;
			}
		}

		object MvvmCross.Base.IMvxDataConsumer.DataContext
		{
			get
			{
				return this.DataContext;
			}
			set
			{
				this.DataContext = value;
			}
		}
		#endregion
		#endregion

		#region IView
		/// <summary>
		/// Getter and setter both delegate to the binder created in the constructor.
		/// </summary>
		MvvmCross.Binding.BindingContext.IMvxBindingContext MvvmCross.Binding.BindingContext.IMvxBindingContextOwner.BindingContext
		{
			get
			{
				return _binder.BindingContext;
			}
			set
			{
				_binder.BindingContext = value;
			}
		}

		public bool IsViewLoaded => _binder.IsViewLoaded;
		#endregion

		#region IWpfView
		event RoutedEventHandler IWpfView.Loaded
		{
			add
			{
				this.Loaded += value;
			}
			remove
			{
				this.Loaded -= value;
			}
		}

		event RoutedEventHandler IWpfView.Unloaded
		{
			add
			{
				this.Unloaded += value;
			}
			remove
			{
				this.Unloaded -= value;
			}
		}

		event DependencyPropertyChangedEventHandler IWpfView.DataContextChanged
		{
			add
			{
				this.DataContextChanged += value;
			}
			remove
			{
				this.DataContextChanged -= value;
			}
		}

		/// <summary>
		/// Same Visibility pass-through as in the other two bases.
		/// </summary>
		Visibility IWpfView.Visibility => this.Visibility;
		#endregion
	}

	/// <summary>
	/// UserControl automation peer whose reported control type is fixed by the caller instead of
	/// the UserControlAutomationPeer default.
	/// </summary>
	public class ViewAutomationPeer : System.Windows.Automation.Peers.UserControlAutomationPeer
	{
		/// <summary>
		/// Assigned only in the constructor, so a given peer always reports the same type.
		/// </summary>
		private System.Windows.Automation.Peers.AutomationControlType _type;
		public ViewAutomationPeer(System.Windows.Controls.UserControl owner, System.Windows.Automation.Peers.AutomationControlType type) : base(owner)
		{
			_type = type;
		}

		/// <summary>
		/// WPF UI Automation calls this core method for control-type queries, so clients such as
		/// screen readers see the supplied type, for example Pane, instead of the base class's
		/// type.
		/// </summary>
		protected override System.Windows.Automation.Peers.AutomationControlType GetAutomationControlTypeCore()
		{
			return _type;
		}
	}
}
