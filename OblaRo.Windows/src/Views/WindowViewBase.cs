/*
 * Base class for views shown as top-level windows. A ViewBinder joins the window to its view
 * model, the content is scaled by the global UI scale, and the chrome and maximized bounds are
 * kept in step with the window state. The view model lives only in DataContext, and every
 * ViewModel property reads and writes it through ViewHelper. A closing window raises no Unloaded,
 * so OnClosed raises one itself to drive the binder's disappear path. OnClosed also detaches from
 * the static Globals event, which would otherwise keep holding a delegate that points at this
 * window.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;

using MvvmCross.Platforms.Wpf.Presenters.Attributes;

using OblaRo.Services;
using OblaRo.ViewModels;

namespace OblaRo.Windows.Views
{
	/// <summary>
	/// View Base of the views that are windows of their own.
	/// </summary>
	/// <typeparam name="TViewModel">ViewModel Type</typeparam>
	[MvxWindowPresentation]
	public class WindowViewBase<TViewModel> : Window, IWpfView<TViewModel>, IWpfWindowView where TViewModel : class, IViewModel
	{
		/// <summary>
		/// Each caption-button flag defaults to true, so a derived window hides a button only by
		/// setting it to false.
		/// </summary>
		public static readonly DependencyProperty ShowCloseButtonProperty = DependencyProperty.Register(
			nameof(ShowCloseButton), typeof(bool), typeof(WindowViewBase<TViewModel>), new PropertyMetadata(true));

		public static readonly DependencyProperty ShowMinButtonProperty = DependencyProperty.Register(
			nameof(ShowMinButton), typeof(bool), typeof(WindowViewBase<TViewModel>), new PropertyMetadata(true));

		public static readonly DependencyProperty ShowMaxRestoreButtonProperty = DependencyProperty.Register(
			nameof(ShowMaxRestoreButton), typeof(bool), typeof(WindowViewBase<TViewModel>), new PropertyMetadata(true));

		private readonly ViewBinder _binder;
		private bool _isAutoScaleEnabled = true;

		public WindowViewBase()
		{
			// The binder subscribes to Loaded, Unloaded, DataContextChanged and keyboard focus
			// here. This happens before any derived constructor can set a DataContext.
			_binder = ViewBinder.Bind(this);
			// Derived windows take the application's window style (its chrome and caption buttons).
			SetResourceReference(StyleProperty, typeof(Window));
			StateChanged += HandleStateChanged;
			// The subscription is removed only in OnClosed, so a window that is never closed stays
			// subscribed.
			Globals.StaticPropertyChanged += HandleGlobalsPropertyChanged;
		}

		public override string ToString()
		{
			// Gives the window's type name followed by its DataContext's type name, or "no view
			// model".
			return ViewHelper.ToString(this);
		}

		/// <summary>
		/// The window's own caption buttons, shown by the window template.
		/// </summary>
		public bool ShowCloseButton
		{
			get => (bool)GetValue(ShowCloseButtonProperty);
			set => SetValue(ShowCloseButtonProperty, value);
		}

		public bool ShowMinButton
		{
			get => (bool)GetValue(ShowMinButtonProperty);
			set => SetValue(ShowMinButtonProperty, value);
		}

		public bool ShowMaxRestoreButton
		{
			get => (bool)GetValue(ShowMaxRestoreButtonProperty);
			set => SetValue(ShowMaxRestoreButtonProperty, value);
		}

		/// <summary>
		/// When true (the default), the window's content follows the user interface scale.
		/// </summary>
		public bool IsAutoScaleEnabled
		{
			get => _isAutoScaleEnabled;
			set
			{
				_isAutoScaleEnabled = value;
				// The scale is reapplied at once, so turning it off resets the content to the
				// identity transform.
				ApplyScale();
			}
		}

		/// <summary>
		/// When true, a maximized window is kept within the work area instead of covering the
		/// taskbar.
		/// </summary>
		public bool AutoCorrectFullScreen { get; set; }

		/// <summary>
		/// The binder calls this right after the view model's ViewAttached. If the window is
		/// already loaded, it comes before the view model appears.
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

		/// <summary>
		/// Restyles the window chrome for the window's current state.
		/// </summary>
		public void UpdateWindowControls()
		{
			// This is skipped when there is no WpfOblaRoContext instance.
			WpfOblaRoContext.Instance?.SetViewStyles(this);
		}

		protected override void OnContentChanged(object oldContent, object newContent)
		{
			base.OnContentChanged(oldContent, newContent);
			// The outgoing content loses its scale transform so it is not left scaled. The new
			// content then receives the current scale.
			if (oldContent is FrameworkElement old)
				old.LayoutTransform = Transform.Identity;
			ApplyScale();
		}

		/// <summary>
		/// A window raises no Unloaded when it closes; its view model disappears here instead.
		/// </summary>
		protected override void OnClosed(EventArgs e)
		{
			Globals.StaticPropertyChanged -= HandleGlobalsPropertyChanged;
			base.OnClosed(e);
			// The binder handles this through HandleUnloaded: a shown view model gets
			// ViewDisappearing and ViewDisappeared, then OnUnloaded runs. The binder's
			// IsViewLoaded guard makes a second Unloaded do nothing.
			RaiseEvent(new RoutedEventArgs(UnloadedEvent, this));
		}

		private void ApplyScale()
		{
			if (Content is not FrameworkElement content)
				return;

			// With a UIScale of 1.25 the content gets ScaleTransform(1.25, 1.25). At a scale of 1,
			// or with auto-scale off, it gets Identity.
			var scale = IsAutoScaleEnabled ? Globals.UIScale : 1f;
			content.LayoutTransform = scale == 1f ? Transform.Identity : new ScaleTransform(scale, scale);
		}

		private void HandleGlobalsPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// The update is queued on the window's dispatcher, so Content is changed on the thread
			// that owns the window, whichever thread raised the event.
			if (e.PropertyName == nameof(Globals.UIScale))
				Dispatcher.InvokeAsync(ApplyScale);
		}

		private void HandleStateChanged(object sender, EventArgs e)
		{
			if (AutoCorrectFullScreen)
			{
				var maximized = WindowState == WindowState.Maximized;
				// For example, a 1920x1080 screen with a 40-pixel taskbar caps a maximized window
				// at 1920x1040. Any other state lifts the cap with PositiveInfinity, which is the
				// default for MaxWidth and MaxHeight.
				MaxWidth = maximized ? SystemParameters.WorkArea.Width : double.PositiveInfinity;
				MaxHeight = maximized ? SystemParameters.WorkArea.Height : double.PositiveInfinity;
			}

			// This runs on every state change, whether or not AutoCorrectFullScreen is set.
			UpdateWindowControls();
		}

		#region IHasViewModel
		#region ViewModel
		IViewModel IHasViewModel.ViewModel
		{
			// All three view model properties read the same DataContext. If the DataContext holds
			// another type, each of them yields null.
			get => (this as IHasViewModel<TViewModel>).GetViewModel();
			set => ViewHelper.SetViewModel(value, this);
		}

		MvvmCross.ViewModels.IMvxViewModel MvvmCross.Views.IMvxView.ViewModel
		{
			get => (this as IHasViewModel<TViewModel>).GetViewModel();
			set => ViewHelper.SetViewModel(value, this);
		}

		public TViewModel ViewModel
		{
			get => (this as IHasViewModel<TViewModel>).GetViewModel();
			set => ViewHelper.SetViewModel(value, this);
		}
		#endregion

		#region DataContext
		object IHasViewModel.DataContext
		{
			get => DataContext;
			set => DataContext = value;
		}

		/// <summary>
		/// MvvmCross's DataContext is routed to the window's own, so MvvmCross and WPF always see
		/// one value.
		/// </summary>
		object MvvmCross.Base.IMvxDataConsumer.DataContext
		{
			get => DataContext;
			set => DataContext = value;
		}
		#endregion
		#endregion

		#region IView
		MvvmCross.Binding.BindingContext.IMvxBindingContext MvvmCross.Binding.BindingContext.IMvxBindingContextOwner.BindingContext
		{
			// The binding context is kept on the binder, not on the window.
			get => _binder.BindingContext;
			set => _binder.BindingContext = value;
		}

		public bool IsViewLoaded => _binder.IsViewLoaded;
		#endregion

		#region IWpfView
		/// <summary>
		/// These explicit events forward to the window's own events, which lets ViewBinder
		/// subscribe through IWpfView.
		/// </summary>
		event RoutedEventHandler IWpfView.Loaded
		{
			add => Loaded += value;
			remove => Loaded -= value;
		}

		event RoutedEventHandler IWpfView.Unloaded
		{
			add => Unloaded += value;
			remove => Unloaded -= value;
		}

		event DependencyPropertyChangedEventHandler IWpfView.DataContextChanged
		{
			add => DataContextChanged += value;
			remove => DataContextChanged -= value;
		}

		Visibility IWpfView.Visibility => Visibility;
		#endregion
	}
}
