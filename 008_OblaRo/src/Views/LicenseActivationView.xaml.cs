using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using OblaRo.ViewModels;
using OblaRo.Windows.Views;

namespace OblaRo.Views
{
    [ServiceRegistration(ServiceInstanceScope.PerchedInstance)]
    public partial class LicenseActivationView : LicenseActivationViewBase
    {
        public LicenseActivationView()
        {
            // Set before InitializeComponent so auto scaling is already off when the markup is
            // loaded.
            IsAutoScaleEnabled = false;
            InitializeComponent();
        }

        /// <summary>
        /// Lets the user move the window by dragging its content; DragMove must run while the left
        /// mouse button is pressed.
        /// </summary>
        private void HandleDrag(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }
    }

    public class LicenseActivationViewBase : DialogViewBase<ILicenseActivationViewModel>
    {

    }
}
