/*
 * Dialog view whose two buttons start work on an ImageExportViewModel. The returned work is not
 * awaited; it is handed to HandleFaulted with LogAspect.UI.
 */
using OblaRo.Models;
using OblaRo.ViewModels;
using System.Windows;
using System.Windows.Interop;
using OblaRo.Windows.Views;
using OblaRo.Extensions;

namespace OblaRo.Views
{
    /// <summary>
    /// Non-generic base so the XAML root can name this dialog; it closes DialogViewBase over
    /// IImageExportViewModel.
    /// </summary>
    public abstract class ImageExportViewBase : DialogViewBase<IImageExportViewModel>
    {
        protected ImageExportViewBase() { }
    }

    [ServiceRegistration(ServiceInstanceScope.Singleton)]
    public partial class ImageExportView : ImageExportViewBase
    {
        public ImageExportView()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Gives null for any other view model type, in which case both buttons do nothing.
        /// </summary>
        private ImageExportViewModel? Export => this.ViewModel as ImageExportViewModel;

        private void HandleBrowseForFolderClick(object sender, RoutedEventArgs e) => this.Export?.BrowseForFolder().HandleFaulted(LogAspect.UI);

        private void HandleEditSelectedLabelClick(object sender, RoutedEventArgs e) => this.Export?.EditSelectedLabel().HandleFaulted(LogAspect.UI);
    }
}
