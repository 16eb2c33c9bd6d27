using System.Windows;
using System.Windows.Controls;
using OblaRo.ViewModels;
using OblaRo.Windows.Views;


namespace OblaRo.Views
{
    [ServiceRegistration(ServiceInstanceScope.PerchedInstance)]
    public partial class MenuView : ViewBase<IMenuViewModel>
    {
        /// <summary>
        /// Uses the same view model type as MenuButtonView, shown with different markup.
        /// </summary>
        public MenuView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The media bar tab's menu takes the tab's selection, as it does when it opens, so Create
        /// Report's parameter holds the selected records. The parameter is the same object, changed
        /// in place, so Create Report is asked again whether it can run.
        /// </summary>
        private void HandleExportMenuOpened(object sender, RoutedEventArgs e)
        {
            ViewModel?.NavigationService.MediaBar.ActiveContent?.ContextualMenuModel?.PrepareForShow();
            ViewModel?.Commands.CreateReport.Invalidate();
        }

        private void HandleOpenLogFileLocationClick(object sender, RoutedEventArgs e)
        {
            ViewModel?.OpenLogFileLocation();
        }

        private void HandleAboutClick(object sender, RoutedEventArgs e)
        {
            ViewModel?.ShowAbout();
        }
    }
}
