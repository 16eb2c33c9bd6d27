/*
 * Dialog view bound to IImportScriptsViewModel. The constructor just loads the markup, and an
 * empty abstract base supplies the typed dialog base.
 */
using System.Windows;
using System.Windows.Controls;
using OblaRo.ViewModels;
using OblaRo.Windows.Views;

namespace OblaRo.Views
{
    [ServiceRegistration(ServiceInstanceScope.PerchedInstance)]
    public partial class ImportScriptsView : ImportScriptsViewBase
    {
        public ImportScriptsView()
        {
            InitializeComponent();
        }
    }

    public abstract class ImportScriptsViewBase : DialogViewBase<IImportScriptsViewModel>
    {

    }
}
