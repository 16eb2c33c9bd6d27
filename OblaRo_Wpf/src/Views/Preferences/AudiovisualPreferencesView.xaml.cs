/*
 * Code-behind for the audiovisual preferences view that forwards two reset-to-default button
 * clicks to the view model and passes each returned task to HandleFaulted with LogAspect.UI.
 */
using OblaRo.Extensions;
using OblaRo.ViewModels.Preferences;
using System.Windows;
using System.Windows.Controls;
using OblaRo.Windows.Views;

namespace OblaRo.Views.Preferences
{
    [ServiceRegistration()]
    public partial class AudiovisualPreferencesView : ScrollingViewBase<IAudiovisualPreferencesViewModel>
    {
        public AudiovisualPreferencesView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Null when ViewModel is unset or another implementation, so both click handlers then do
        /// nothing.
        /// </summary>
        private AudiovisualPreferencesViewModel? Pane => ViewModel as AudiovisualPreferencesViewModel;

        private void HandlePlaybackDefaultClick(object sender, RoutedEventArgs e) => Pane?.HandlePlaybackDefaultClick().HandleFaulted(LogAspect.UI);

        private void HandlePlaybackRatesDefaultClick(object sender, RoutedEventArgs e) => Pane?.HandlePlaybackRatesDefaultClick().HandleFaulted(LogAspect.UI);
    }
}
