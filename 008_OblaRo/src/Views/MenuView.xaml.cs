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

        private void HandleOpenLogFileLocationClick(object sender, RoutedEventArgs e)
        {
            ViewModel?.OpenLogFileLocation();
        }
    }
}
