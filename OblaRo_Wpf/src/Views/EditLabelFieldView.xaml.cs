/*
 * Edit label field dialog view, registered with ServiceInstanceScope.PerDependency; DialogViewBase
 * supplies modal presentation and Yes/No/Cancel closing for IEditLabelFieldViewModel.
 */
using System.ComponentModel.Design;
using System.Windows;
using OblaRo.ViewModels;
using OblaRo.Windows.Views;

namespace OblaRo.Views
{
    [ServiceRegistration(ServiceInstanceScope.PerDependency)]
    public partial class EditLabelFieldView : EditLabelFieldViewBase
    {
        public EditLabelFieldView() : base()
        {
            InitializeComponent();
        }
    }

    public abstract class EditLabelFieldViewBase : DialogViewBase<IEditLabelFieldViewModel>
    {

    }
}
