using OblaRo.ViewModels.Preferences;
using OblaRo.Windows.Views;

namespace OblaRo.Views.Preferences
{
    [ServiceRegistration()]
    public partial class DiagnosticsPreferencesView : ScrollingViewBase<IDiagnosticsPreferencesViewModel>
    {
        public DiagnosticsPreferencesView()
        {
            // Loads the log output, size and location controls from the markup before any use.
            InitializeComponent();
        }
    }
}
