/*
 * WPF dialog view for adding Bates numbers, with content loaded by InitializeComponent.
 */
using System.Windows;

namespace OblaRo.Windows.Views
{
    [ServiceRegistration]
    public partial class AddBatesNumbersView : AddBatesNumbersViewBase
    {
        public AddBatesNumbersView()
        {
            InitializeComponent();
        }
    }
}
