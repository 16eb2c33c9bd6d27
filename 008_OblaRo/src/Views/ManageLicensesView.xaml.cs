using System.Windows;
using System.Windows.Controls;
using OblaRo.ViewModels;
using OblaRo.Windows.Views;

namespace OblaRo.Views
{
    [ServiceRegistration(ServiceInstanceScope.PerchedInstance )]
    public partial class ManageLicensesView : ManageLicensesViewBase
    {
        public ManageLicensesView()
        {
            InitializeComponent();
        }
    }

    /// <summary>
    /// Non-generic base so the XAML root element can name this type; it binds the licence
    /// management view model.
    /// </summary>
    public abstract class ManageLicensesViewBase : DialogViewBase<IManageLicensesViewModel>
    {

    }
}
