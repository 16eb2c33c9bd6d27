/*
 * Code-behind for the third-party software dialog. Clicking a license button passes that row's
 * ThirdPartySoftware to the view model's ShowLicense.
 */
using OblaRo.Models;
using OblaRo.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace OblaRo.Views
{
    /// <summary>
    /// Interaction logic for ThirdPartySoftwareView.xaml
    /// </summary>
    [ServiceRegistration(ServiceInstanceScope.Global)]
    public partial class ThirdPartySoftwareView : ThirdPartySoftwareViewBase
    {
        public ThirdPartySoftwareView()
        {
            IsAutoScaleEnabled = false;
            InitializeComponent();
        }

        private void ShowLicense_Click(object sender, RoutedEventArgs e)
        {
            // The item is the clicked button's DataContext; any other source or data type leaves
            // software null, and the click is ignored.
            var software = (e.Source as Button)?.DataContext as ThirdPartySoftware;
            var viewModel = ViewModel;
            if (software != null && viewModel != null)
            {
                viewModel.ShowLicense(software);
            }
        }
    }
}
