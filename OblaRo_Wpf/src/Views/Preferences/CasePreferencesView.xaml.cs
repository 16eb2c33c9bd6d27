/*
 * Code-behind for the case preferences pane that passes each browse, reset and export button click
 * to the concrete case view model. The browse and export calls return tasks, which go to
 * HandleFaulted under the UI log aspect. The reset calls return nothing that is handled here. The
 * three folders are told apart only by the CaseFolder value each handler passes.
 */
using System.Windows;
using OblaRo.Extensions;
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

        /// <summary>
        /// The cast yields null when ViewModel is unset or is another implementation of the
        /// interface, and then every handler below does nothing.
        /// </summary>
        private CasePreferencesViewModel? Pane => ViewModel as CasePreferencesViewModel;

        /// <summary>
        /// Maps a folder choice to one browse call, so the three browse buttons share this path and
        /// differ only in the enum value.
        /// </summary>
        private void Browse(CaseFolder folder) => Pane?.BrowseForFolder(folder).HandleFaulted(LogAspect.UI);

        private void HandleBrowseDocumentsClick(object sender, RoutedEventArgs e) => Browse(CaseFolder.Documents);

        private void HandleBrowseAudiovisualsClick(object sender, RoutedEventArgs e) => Browse(CaseFolder.Audiovisuals);

        private void HandleBrowseSynchedVideosClick(object sender, RoutedEventArgs e) => Browse(CaseFolder.SynchedVideos);

        private void HandleResetDocumentsClick(object sender, RoutedEventArgs e) => Pane?.ResetFolderPath(CaseFolder.Documents);

        private void HandleResetAudiovisualsClick(object sender, RoutedEventArgs e) => Pane?.ResetFolderPath(CaseFolder.Audiovisuals);

        private void HandleResetSynchedVideosClick(object sender, RoutedEventArgs e) => Pane?.ResetFolderPath(CaseFolder.SynchedVideos);

        private void HandleExportCaseLogClick(object sender, RoutedEventArgs e) => Pane?.ExportCaseLogToFile().HandleFaulted(LogAspect.UI);
    }
}
