using System.ComponentModel.Design;
using System.Windows;
using OblaRo.ViewModels;
using OblaRo.Windows.Views;

namespace OblaRo.Views
{
    [ServiceRegistration(ServiceInstanceScope.PerDependency)]
    public partial class EditColorView : EditColorViewBase
    {
        /// <summary>
        /// Per-dependency, so each colour edit gets a fresh window.
        /// </summary>
        public EditColorView() : base()
        {
            InitializeComponent();
        }
    }

    /// <summary>
    /// Closed generic base for the XAML root; only Cancel and OK are handled.
    /// </summary>
    public abstract class EditColorViewBase : DialogViewBase<IEditColorViewModel>
    {

    }
}
