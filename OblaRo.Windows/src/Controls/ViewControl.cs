using System;
using System.Windows;

using OblaRo.Services;
using OblaRo.ViewModels;
using OblaRo.Windows.Views;

namespace OblaRo.Windows.Controls
{

	/// <summary>
	/// Defines the base class for all view controls that have a specific <see cref="IViewModel"/>.
	/// </summary>
	/// <typeparam name="TViewModel">The type of <see cref="IViewModel"/> the view expects.</typeparam>
	public abstract class ViewControl<TViewModel> : ViewControl, IHasViewModel<TViewModel> where TViewModel : class, IViewModel, IHasCanvasContext {
		/// <inheritdoc/>
		public event EventHandler<ChangeEventArgs<TViewModel>> ViewModelChanged;

		/// <summary>
		/// Initializes a new instance of the <see cref="ViewControl{TViewModel}"/> class.
		/// </summary>
		protected ViewControl() {
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="ViewControl{TViewModel}"/> class.
		/// </summary>
		/// <param name="canvasContext">The <see cref="ICanvasContext"/> instance to bind to.</param>
		protected ViewControl(ICanvasContext canvasContext) : base(canvasContext) {
		}

		/// <summary>
		/// When overridden in a derived class, binds the specified <see cref="ViewModel"/>.
		/// </summary>
		protected virtual void BindViewModel(TViewModel viewModel) { }

		/// <summary>
		/// When overridden in a derived class, unbinds the specified <see cref="ViewModel"/>.
		/// </summary>
		protected virtual void UnbindViewModel(TViewModel viewModel) { }

		/// <inheritdoc/>
		protected sealed override void BindDataContext(object dataContext) {
			// The base call runs first, so a view model's canvas context is already applied when
			// BindViewModel runs.
			base.BindDataContext(dataContext);
			// A data context of another type leaves the current view model and its binding
			// untouched.
			if (dataContext is TViewModel viewModel) {
				_viewModel = viewModel;
				BindViewModel(viewModel);
				OnPropertyChanged(nameof(ViewModel));
			}
		}

		/// <inheritdoc/>
		protected sealed override void UnbindDataContext(object dataContext) {
			base.UnbindDataContext(dataContext);
			if (dataContext is TViewModel viewModel) {
				// The field is cleared only if it still holds this view model, so a late unbind of
				// an older view model cannot erase a newer one.
				if (_viewModel == viewModel) {
					_viewModel = default;
				}
				UnbindViewModel(viewModel);
				OnPropertyChanged(nameof(ViewModel));
			}
		}

		/// <inheritdoc/>
		protected override void OnDataContextChanged(object value, object previous) {
			var lastVm = previous as TViewModel;
			var vm = value as TViewModel;

			base.OnDataContextChanged(value, previous);
			
			// No event is raised when the typed view model stays the same, including when neither
			// value is a TViewModel.
			if (lastVm == vm) {
				return;
			}

			Notifier.RaiseEvent(ViewModelChanged, new ChangeEventArgs<TViewModel>(vm, lastVm));
		}

		/// <inheritdoc/>
		public TViewModel ViewModel {
			get => _viewModel;
			// The getter reflects the bound data context, so a value set here appears only once
			// ViewHelper binds it.
			set => ViewHelper.SetViewModel(value, this);
		}

		/// <inheritdoc/>
		IViewModel IHasViewModel.ViewModel {
			get => ViewModel;
			// A view model of another type is assigned as null.
			set => ViewModel = value as TViewModel;
		}

		/// <inheritdoc/>
		object IHasViewModel.DataContext {
			get => DataContext;
			set => DataContext = value;
		}

		TViewModel _viewModel;
	}

	/// <summary>
	/// Defines the base user control for all app view controls.
	/// </summary>
	public abstract class ViewControl : CachingControl {
		/// <summary>
		/// Initializes a new instance of the <see cref="ViewControl"/> class.
		/// </summary>
		protected ViewControl() {
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="ViewControl"/> class.
		/// </summary>
		/// <param name="canvasContext">The <see cref="ICanvasContext"/> instance to bind to.</param>
		protected ViewControl(ICanvasContext canvasContext) : base(canvasContext) {
		}

		/// <summary>
		/// Gets the first <see cref="ViewControl"/> that contains a region.
		/// </summary>
		/// <param name="extent">The extent to scan for.</param>
		/// <param name="predicate">The predicate to apply.</param>
		public ViewControl GetViewControlAt(Spatial.Extent extent, Func<ViewControl, bool> predicate = null) {
			return GetViewControlAt<ViewControl>(extent, predicate);
		}

		/// <summary>
		/// Gets the first <see cref="ViewControl"/> of a specific type that contains a region.
		/// </summary>
		/// <param name="extent">The extent to scan for.</param>
		/// <param name="predicate">The predicate to apply.</param>
		public virtual TControl GetViewControlAt<TControl>(Spatial.Extent extent, Func<TControl, bool> predicate = null) where TControl : ViewControl {
			// The base implementation finds nothing and returns null.
			return default;
		}

		/// <summary>
		/// Defines a special <see cref="ViewControl"/> derivative that can contain multiple nested controls.
		/// </summary>
		public abstract class ViewControlContainer : ViewControl {
			public ViewControlContainer(ICanvasContext canvasContext) : base(canvasContext) {
			}
		}
	}
}
