/*
 * Dialog view for the legacy report, created per request.
 */
namespace OblaRo.Windows.Views.Reporting
{
    using ViewModels.Reporting;

    [ServiceRegistration(ServiceInstanceScope.Dependent)]
    public partial class LegacyReportView : LegacyReportViewBase
    {
        public LegacyReportView()
        {
            InitializeComponent();
        }
    }


    /// <summary>
    /// A non-generic abstract base fixing the dialog's view model type.
    /// </summary>
    public abstract class LegacyReportViewBase : DialogViewBase<ILegacyReportViewModel>
    {
    }
}
