using OblaRo.ViewModels.Preferences;
using OblaRo.Windows.Views;

namespace OblaRo.Views.Preferences
{
    [ServiceRegistration()]
    public partial class DesignationsPreferencesView : ScrollingViewBase<IDesignationsPreferencesViewModel>
    {
        public DesignationsPreferencesView()
        {
            // Creates the designation text and scrolling controls from the markup; named fields
            // stay null until it runs.
            InitializeComponent();
        }
    }
}
