/*
 * Code-behind for the transcript info editing dialog, registered as transient; its constructor
 * only loads the XAML content.
 */
namespace OblaRo.Windows.Views.Designations;

using OblaRo.ViewModels.Designations;

[ServiceRegistration(ServiceInstanceScope.Transient, new Type[] { })]
public partial class EditTranscriptInfoView : EditTranscriptInfoViewBase
{
    public EditTranscriptInfoView()
    {
        this.InitializeComponent();
    }
}
