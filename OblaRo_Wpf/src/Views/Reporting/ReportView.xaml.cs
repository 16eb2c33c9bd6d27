using OblaRo.ViewModels.Reporting;
using OblaRo.Windows.Views;

namespace OblaRo.Views.Reporting;

/// <summary>
/// Shows the report dialog.
/// </summary>
[ServiceRegistration]
public partial class ReportView : ReportViewBase
{
    public ReportView()
    {
        InitializeComponent();
    }
}

/// <summary>
/// Non-generic base for the XAML root element, typed to the view model.
/// </summary>
public abstract class ReportViewBase : DialogViewBase<IReportViewModel>
{
}
