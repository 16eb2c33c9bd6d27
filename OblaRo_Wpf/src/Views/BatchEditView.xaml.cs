/*
 * Batch edit dialog view, registered with ServiceInstanceScope.PerDependency; its base ties it to
 * IBatchEditViewModel and supplies the modal dialog behavior of DialogViewBase.
 */
using System.ComponentModel.Design;
using System.Windows;
using OblaRo.ViewModels;
using OblaRo.Windows.Views;

namespace OblaRo.Views
{
    [ServiceRegistration(ServiceInstanceScope.PerDependency)]
    public partial class BatchEditView : BatchEditViewBase
    {
        public BatchEditView() : base()
        {
            InitializeComponent();
        }
    }

    public class BatchEditViewBase : DialogViewBase<IBatchEditViewModel>
    {
        public BatchEditViewBase() : base()
        {

        }
    }
}
