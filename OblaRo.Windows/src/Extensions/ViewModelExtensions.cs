using System.Windows;
using OblaRo.ViewModels;
using OblaRo.Windows.Views;

namespace OblaRo.Windows.Extensions
{
    /// <summary>
    /// Helpers that go from a ViewModel to its WPF view and window.
    /// </summary>
    public static class ViewModelExtensions
    {
        /// <summary>
        ///     Gets the <see cref="Window"/> that contains the view of the ViewModel.
        /// </summary>
        /// <param name="viewModel">The ViewModel instance</param>
        /// <returns>
        ///     The containing <see cref="Window"/> if one exists otherwise null.
        /// </returns>
        public static Window FindWindow(this IViewModel viewModel)
        {
            // A platform view that is not a DependencyObject becomes null here and is passed on to
            // the window search as null.
            var dependencyObject = viewModel.PlatformView as DependencyObject;

            if (dependencyObject is Window window)
            {
                return window;
            }
            else
            {
                return WindowsHelper.FindWindow(dependencyObject);
            }
        }

        /// <summary>
        ///     Gets the <see cref="IWpfView"/> for the ViewModel.
        /// </summary>
        /// <param name="vm">The ViewModel instance</param>
        /// <returns>
        ///     The view.
        /// </returns>
        public static IWpfView GetView(this IViewModel vm)
        {
            // Null when the platform view does not implement IWpfView.
            return vm.PlatformView as IWpfView;
        }
    }
}
