/*
 * Handles the media bar preferences pane: each section's Default button click is forwarded to the
 * matching reset method on the concrete view model, and any fault from the returned task is logged
 * under the UI aspect.
 */
using System.Windows;
using OblaRo.Extensions;
using OblaRo.ViewModels.Preferences;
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

        /// <summary>
        /// Every reset handler goes through this cast; if ViewModel is null or not a
        /// MediaBarPreferencesViewModel, Pane is null and the null-conditional calls make the click
        /// do nothing.
        /// </summary>
        private MediaBarPreferencesViewModel? Pane => this.ViewModel as MediaBarPreferencesViewModel;

        private void HandleNavigationAndSearchDefaultClick(object sender, RoutedEventArgs e) => this.Pane?.HandleNavigationAndSearchDefaultClick().HandleFaulted(LogAspect.UI);

        private void HandleMediaScriptsDefaultClick(object sender, RoutedEventArgs e) => this.Pane?.HandleMediaScriptsDefaultClick().HandleFaulted(LogAspect.UI);

        private void HandleNotebooksDefaultClick(object sender, RoutedEventArgs e) => this.Pane?.HandleNotebooksDefaultClick().HandleFaulted(LogAspect.UI);

        private void HandleDocumentsDefaultClick(object sender, RoutedEventArgs e) => this.Pane?.HandleDocumentsDefaultClick().HandleFaulted(LogAspect.UI);
    }
}
