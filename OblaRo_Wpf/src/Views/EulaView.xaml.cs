using Humanizer;
using OblaRo.ViewModels;
using System.Windows;
using System.Windows.Controls;
using OblaRo.Windows.Views;

namespace OblaRo.Views
{
    /// <summary>
    /// Non-generic base so the XAML root can name this view; it only closes DialogViewBase over
    /// IEulaViewModel.
    /// </summary>
    public abstract class EulaViewBase : DialogViewBase<IEulaViewModel>
    {
        protected EulaViewBase() { }
    }

    /// <summary>
    /// Interaction logic for EulaView.xaml
    /// </summary>
    [ServiceRegistration(ServiceInstanceScope.Singleton)]
    public partial class EulaView : EulaViewBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="EulaView"/>.
        /// </summary>
        public EulaView()
        {
            // Auto-scaling is turned off before InitializeComponent so the XAML-defined layout is
            // built without it.
            this.IsAutoScaleEnabled = false;
            this.InitializeComponent();
        }
    }
}
