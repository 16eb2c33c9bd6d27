/*
 * Dialog view for media file export. Its folder-browse click runs the view model's BrowseForFolder
 * and passes the task to HandleFaulted.
 */
using System.Windows;
using System.Windows.Controls;
using OblaRo.ViewModels;
using OblaRo.Windows.Views;
using OblaRo.Extensions;

namespace OblaRo.Views
{
    [ServiceRegistration(ServiceInstanceScope.PerchedInstance)]
    public partial class MediaFileExportView : MediaFileExportViewBase
    {
        public MediaFileExportView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The view model is cast with as, so the click does nothing when it is null or isn't an
        /// ExportViewModelBase.
        /// </summary>
        private void HandleBrowseForFolderClick(object sender, RoutedEventArgs e) => (ViewModel as ExportViewModelBase)?.BrowseForFolder().HandleFaulted(LogAspect.UI);
    }

    public abstract class MediaFileExportViewBase : DialogViewBase<IMediaFileExportViewModel>
    {

    }
}
