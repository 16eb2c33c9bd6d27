/*
 * Dialog view bound to IImportExportSettingsViewModel. Its constructor only loads the markup, and
 * an empty abstract base fixes the dialog's generic type.
 */
using System.Windows;
using System.Windows.Controls;
using OblaRo.ViewModels;
using OblaRo.Windows.Views;

namespace OblaRo.Views
{
    [ServiceRegistration(ServiceInstanceScope.PerchedInstance)]
    public partial class ImportExportSettingsView : ImportExportSettingsViewBase
    {
        public ImportExportSettingsView()
        {
            InitializeComponent();
        }
    }

    public abstract class ImportExportSettingsViewBase : DialogViewBase<IImportExportSettingsViewModel>
    {

    }
}
