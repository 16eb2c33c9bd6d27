using System.Windows;
using System.Windows.Input;

using MvvmCross.Binding.BindingContext;

using OblaRo.ViewModels;

namespace OblaRo.Windows.Views
{
	/// <summary>
	/// Joins a view to the view model held in its DataContext: the view model is attached to the
	/// view when it becomes the DataContext and detached when it is replaced, the view's Loaded
	/// and Unloaded reach the view model as its appearing and disappearing, and keyboard focus
	/// coming into the view reaches it as its activation.
	/// </summary>
	public abstract class ViewBinder
	{
		/// <summary>
		/// The view's MvvmCross binding context, kept here so every view base stores it the same way.
		/// </summary>
		public IMvxBindingContext BindingContext { get; set; }

		/// <summary>
		/// True between the view's Loaded and Unloaded.
		/// </summary>
		public bool IsViewLoaded { get; protected set; }

		/// <summary>
		/// Creates the binder of a view; views call it once, from their constructor.
		/// </summary>
		public static ViewBinder Bind<TViewModel>(IWpfView<TViewModel> view)
			where TViewModel : class, IViewModel
		{
			return new ViewBinder<TViewModel>(view);
		}
	}

	internal sealed class ViewBinder<TViewModel> : ViewBinder
		where TViewModel : class, IViewModel
	{
		private readonly IWpfView<TViewModel> _view;
		private TViewModel _viewModel;

		public ViewBinder(IWpfView<TViewModel> view)
		{
			_view = view;
			view.Loaded += HandleLoaded;
			view.Unloaded += HandleUnloaded;
			view.DataContextChanged += HandleDataContextChanged;
			// Bubbles from the element the user clicks or tabs into, so a tree's view hears it.
			((UIElement)view).GotKeyboardFocus += HandleGotKeyboardFocus;
		}

		private void HandleDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			var previous = _viewModel;
			_viewModel = null;

			// A view model since attached to another view is left to that view.
			if (previous is not null && previous.IsViewAttached && previous.PlatformView == _view)
				previous.ViewDetached(_view);

			if (e.NewValue is not TViewModel viewModel)
				return;

			_viewModel = viewModel;
			viewModel.ViewAttached(_view);
			_view.OnViewModelAttached(viewModel);

			// A view model set on a view that is already loaded appears at once.
			if (IsViewLoaded)
				Appear(viewModel);
		}

		private void HandleLoaded(object sender, RoutedEventArgs e)
		{
			if (IsViewLoaded)
				return;

			IsViewLoaded = true;
			if (_viewModel is not null)
				Appear(_viewModel);
			_view.OnLoaded();
		}

		private void HandleUnloaded(object sender, RoutedEventArgs e)
		{
			if (!IsViewLoaded)
				return;

			IsViewLoaded = false;
			if (_viewModel is not null && _viewModel.IsShown && _viewModel.PlatformView == _view)
			{
				_viewModel.ViewDisappearing();
				_viewModel.ViewDisappeared();
			}
			_view.OnUnloaded();
		}

		private void HandleGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
		{
			_viewModel?.ViewActivated();
		}

		private void Appear(TViewModel viewModel)
		{
			// Showing is valid only for the attached view and once per appearance.
			if (viewModel.IsShown || viewModel.PlatformView != _view)
				return;

			viewModel.ViewAppearing();
			viewModel.ViewAppeared();
		}
	}
}
