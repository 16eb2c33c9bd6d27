/*
 * Code-behind for a documents tab item bound to IDocumentsTabViewModel, registered as a service,
 * with its content defined in XAML.
 */
using OblaRo.ViewModels.MediaTrees;
using OblaRo.Windows;
using OblaRo.Windows.Views;
using System.Windows;
using System.Windows.Controls;

namespace OblaRo.Windows.Views.MediaTrees
{
    [ServiceRegistration]
    public partial class DocumentsTabView : TabItemViewBase<IDocumentsTabViewModel>
    {
        public DocumentsTabView()
        {
            InitializeComponent();
        }
    }
}
