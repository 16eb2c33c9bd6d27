/*
 * Code-behind for a designations tab item bound to IDesignationsTabViewModel, registered as a
 * service, with all content supplied by its XAML.
 */
using OblaRo.ViewModels.MediaTrees;
using OblaRo.Windows;
using OblaRo.Windows.UI.Primitives;
using OblaRo.Windows.Views;
using System.Windows;
using System.Windows.Controls;

namespace OblaRo.Windows.Views.MediaTrees
{
    [ServiceRegistration]
    public partial class DesignationsTabView : TabItemViewBase<IDesignationsTabViewModel>
    {
        public DesignationsTabView()
        {
            InitializeComponent();
        }
    }
}
