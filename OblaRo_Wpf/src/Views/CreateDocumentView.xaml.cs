/*
 * Create document dialog view, registered with ServiceInstanceScope.PerDependency; DialogViewBase
 * supplies modal presentation and Yes/No/Cancel closing for ICreateDocumentViewModel.
 */
using System.ComponentModel.Design;
using System.Windows;
using OblaRo.ViewModels;
using OblaRo.Windows.Views;

namespace OblaRo.Views
{
    [ServiceRegistration(ServiceInstanceScope.PerDependency)]
    public partial class CreateDocumentView : CreateDocumentViewBase
    {
        public CreateDocumentView() : base()
        {
            InitializeComponent();
        }
    }

    public abstract class CreateDocumentViewBase : DialogViewBase<ICreateDocumentViewModel>
    {

    }
}
