/*
 * Code-behind for the export dialog, whose folder-browse button calls the view model's
 * BrowseForFolder.
 */
using OblaRo.Models;
using OblaRo.ViewModels;
using System.Windows;
using System.Windows.Interop;
using OblaRo.Windows.Views;
using OblaRo.Extensions;

namespace OblaRo.Views
{
    public abstract class ExportViewBase : DialogViewBase<IExportViewModel>
    {
        protected ExportViewBase() { }
    }
    
    [ServiceRegistration(ServiceInstanceScope.Singleton)]
    public partial class ExportView : ExportViewBase
    {
        public ExportView()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Does nothing unless the view model is an ExportViewModelBase; a failed browse task goes
        /// to HandleFaulted under the UI log aspect.
        /// </summary>
        private void HandleBrowseForFolderClick(object sender, RoutedEventArgs e) => (this.ViewModel as ExportViewModelBase)?.BrowseForFolder().HandleFaulted(LogAspect.UI);
    }
}
