using MvvmCross.ViewModels;

using OblaRo.ViewModels;

namespace OblaRo.Windows.Views
{
	/// <summary>
	/// The view model of a view is its DataContext; the view bases read and set it through here, so
	/// the typed, untyped and MvvmCross view model properties always agree.
	/// </summary>
	public static class ViewHelper
	{
		public static IViewModel GetViewModel(IHasViewModel view)
		{
			return view.DataContext as IViewModel;
		}

		/// <summary>
		/// Null when the DataContext holds no view model of the view's type.
		/// </summary>
		public static TViewModel GetViewModel<TViewModel>(this IHasViewModel<TViewModel> view)
			where TViewModel : class, IViewModel
		{
			return view.DataContext as TViewModel;
		}

		/// <summary>
		/// Setting the DataContext lets the view's binder attach the view model.
		/// </summary>
		public static void SetViewModel(IMvxViewModel viewModel, IHasViewModel view)
		{
			view.DataContext = viewModel;
		}

		public static string ToString(IHasViewModel view)
		{
			return view.GetType().Name + " (" + (view.DataContext?.GetType().Name ?? "no view model") + ")";
		}

		public static string ToString<TViewModel>(IHasViewModel<TViewModel> view)
			where TViewModel : class, IViewModel
		{
			return ToString((IHasViewModel)view);
		}
	}
}
