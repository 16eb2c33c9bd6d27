using OblaRo.Windows.Views;
namespace OblaRo.Views.Preferences {

    /// <summary>
    /// Interaction logic for MediaBarPreferencesView.xaml
    /// </summary>
    [ServiceRegistration]
    public partial class MediaBarPreferencesView
        : ScrollingViewBase<ViewModels.Preferences.IMediaBarPreferencesViewModel> {

        public MediaBarPreferencesView() {
            this.InitializeComponent();
        }
    }
}
