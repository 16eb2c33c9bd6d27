/*
 * Code-behind for the licence management dialog: each button click forwards to the concrete view
 * model and passes the returned task to HandleFaulted with the UI log aspect.
 */
using System.Windows;
using System.Windows.Controls;
using OblaRo.ViewModels;
using OblaRo.Windows.Views;
using OblaRo.Extensions;

namespace OblaRo.Views
{
    [ServiceRegistration(ServiceInstanceScope.PerchedInstance )]
    public partial class ManageLicensesView : ManageLicensesViewBase
    {
        public ManageLicensesView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Null when ViewModel is unset or is not the concrete ManageLicensesViewModel; the
        /// handlers then do nothing.
        /// </summary>
        private ManageLicensesViewModel? Licenses => ViewModel as ManageLicensesViewModel;

        private void HandleDeactivateLicenseClick(object sender, RoutedEventArgs e)
        {
            // With no license selected the click is ignored, so DeactivateLicense never gets a
            // null license.
            if (Licenses?.SelectedLicense is { } license)
                Licenses.DeactivateLicense(license).HandleFaulted(LogAspect.UI);
        }

        private void HandleRefreshActivationsClick(object sender, RoutedEventArgs e) => Licenses?.RefreshActivations().HandleFaulted(LogAspect.UI);

        private void HandleOpenLicensePortalClick(object sender, RoutedEventArgs e) => Licenses?.OpenLicensePortal().HandleFaulted(LogAspect.UI);
    }

    /// <summary>
    /// Non-generic base so the XAML root element can name this type; it binds the licence
    /// management view model.
    /// </summary>
    public abstract class ManageLicensesViewBase : DialogViewBase<IManageLicensesViewModel>
    {

    }
}
