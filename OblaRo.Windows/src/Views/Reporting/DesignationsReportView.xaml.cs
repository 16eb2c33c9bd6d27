/*
 * Code-behind for the designations report dialog, whose only logic forwards the browse-for-folder
 * click to its view model.
 */
using OblaRo.ViewModels.Reporting;
using System.Windows;
using System.Windows.Controls;
using OblaRo.Extensions;

namespace OblaRo.Windows.Views.Reporting
{
    [ServiceRegistration]
    public partial class DesignationsReportView : DesignationsReportViewBase
    {
        public DesignationsReportView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// When ViewModel is not the concrete DesignationsReportViewModel the cast gives null and
        /// the click does nothing; otherwise the browse task goes to HandleFaulted with
        /// LogAspect.UI.
        /// </summary>
        private void HandleBrowseForFolderClick(object sender, RoutedEventArgs e) => (ViewModel as DesignationsReportViewModel)?.BrowseForFolder().HandleFaulted(LogAspect.UI);
    }

    /// <summary>
    /// Fixes the dialog's view model type to IDesignationsReportViewModel.
    /// </summary>
    public abstract class DesignationsReportViewBase : DialogViewBase<IDesignationsReportViewModel>
    {

    }
}
