using OblaRo.ViewModels.Reporting;
using System.Windows;
using System.Windows.Controls;

namespace OblaRo.Windows.Views.Reporting
{
    [ServiceRegistration]
    public partial class ObjectionReportView : ObjectionReportViewBase
    {
        public ObjectionReportView()
        {
            // Loads the XAML content; must run before any named element is touched.
            InitializeComponent();
        }
    }

    /// <summary>
    /// Non-generic base lets the XAML root element derive from the closed generic dialog type.
    /// </summary>
    public abstract class ObjectionReportViewBase : DialogViewBase<IObjectionReportViewModel>
    {

    }
}
