using OblaRo.ViewModels.Preferences;
using System.Windows.Controls;
using OblaRo.Windows.Views;

namespace OblaRo.Views.Preferences
{
    [ServiceRegistration()]
    public partial class AudiovisualPreferencesView : ScrollingViewBase<IAudiovisualPreferencesViewModel>
    {
        public AudiovisualPreferencesView()
        {
            // InitializeComponent loads the markup and assigns the named labels and check box;
            // they are null before this call.
            InitializeComponent();
        }
    }
}
