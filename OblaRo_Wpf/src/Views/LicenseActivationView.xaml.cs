/*
 * Dialog view for license activation. Its markup event handlers pass button clicks to the view
 * model and let a mouse press drag the window. Each handler does nothing when no view model is
 * attached.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using OblaRo.ViewModels;
using OblaRo.Windows.Views;
using OblaRo.Extensions;

namespace OblaRo.Views
{
    [ServiceRegistration(ServiceInstanceScope.PerchedInstance)]
    public partial class LicenseActivationView : LicenseActivationViewBase
    {
        public LicenseActivationView()
        {
            // Assigned before InitializeComponent, so the value is already set while the markup
            // loads.
            IsAutoScaleEnabled = false;
            InitializeComponent();
        }

        /// <summary>
        /// The returned task goes to HandleFaulted with the UI log aspect instead of being awaited.
        /// The next four handlers follow the same pattern.
        /// </summary>
        private void HandleActivateLicenseClick(object sender, RoutedEventArgs e) => ViewModel?.ActivateLicense().HandleFaulted(LogAspect.UI);

        private void HandleActivateEmergencyLicenseClick(object sender, RoutedEventArgs e) => ViewModel?.ActivateEmergencyLicense().HandleFaulted(LogAspect.UI);

        private void HandleBrowseToFileClick(object sender, RoutedEventArgs e) => ViewModel?.BrowseToFile().HandleFaulted(LogAspect.UI);

        private void HandleManageLicensesClick(object sender, RoutedEventArgs e) => ViewModel?.ManageLicenses().HandleFaulted(LogAspect.UI);

        private void HandleShowProxySettingsClick(object sender, RoutedEventArgs e) => ViewModel?.ShowProxySettings().HandleFaulted(LogAspect.UI);

        /// <summary>
        /// Unlike the handlers above, this call's result is not passed to HandleFaulted.
        /// </summary>
        private void HandleShowStatusDetailsClick(object sender, RoutedEventArgs e) => ViewModel?.ShowStatusDetails();

        private void HandleDrag(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws InvalidOperationException unless the left mouse button is down, so
            // this handler only suits left-button presses.
            DragMove();
        }
    }

    public class LicenseActivationViewBase : DialogViewBase<ILicenseActivationViewModel>
    {

    }
}
