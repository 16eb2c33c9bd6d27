using OblaRo.ViewModels.Preferences;
using OblaRo.Windows.Views;

namespace OblaRo.Views.Preferences
{
    [ServiceRegistration()]
    public partial class CasePreferencesView : ScrollingViewBase<ICasePreferencesViewModel>
    {
        public CasePreferencesView()
        {
            // Builds the folder text boxes and labels from the markup; call it before touching any
            // named element.
            InitializeComponent();
        }
    }
}
