/*
 * Code-behind for the app update dialog, registered with ServiceInstanceScope.PerDependency. Its
 * two click handlers forward to the concrete AppUpdateViewModel and do nothing when the attached
 * view model is some other IAppUpdateViewModel.
 */
using System.ComponentModel.Design;
using System.Windows;
using OblaRo.Extensions;
using OblaRo.ViewModels;
using OblaRo.Windows.Views;

namespace OblaRo.Views
{
    [ServiceRegistration(ServiceInstanceScope.PerDependency)]
    public partial class AppUpdateView : AppUpdateViewBase
    {
        public AppUpdateView() : base()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The `as` cast yields null when ViewModel is unset or is not an AppUpdateViewModel, and
        /// the `?.` in each handler then skips the call.
        /// </summary>
        private AppUpdateViewModel? Model => ViewModel as AppUpdateViewModel;

        /// <summary>
        /// The returned task is not awaited; it goes to HandleFaulted with LogAspect.UI instead.
        /// </summary>
        private void HandleReleaseNotesClick(object sender, RoutedEventArgs e) => Model?.ShowSelectedReleaseNotes().HandleFaulted(LogAspect.UI);

        private void HandleSkipClick(object sender, RoutedEventArgs e) => Model?.SuppressSelected();
    }

    public abstract class AppUpdateViewBase : DialogViewBase<IAppUpdateViewModel>
    {

    }
}
