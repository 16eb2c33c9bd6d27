/*
 * Menu button view bound to IMenuViewModel. Its constructor only loads the markup.
 */
using System.Windows;
using System.Windows.Controls;
using OblaRo.ViewModels;
using OblaRo.Windows.Views;

namespace OblaRo.Views
{
    [ServiceRegistration(ServiceInstanceScope.PerchedInstance)]
    public partial class MenuButtonView : ViewBase<IMenuViewModel>
    {
        public MenuButtonView()
        {
            InitializeComponent();
        }


    }
}
