/*
 * Dialog view for editing a transcript's name and date; its non-generic base fixes the view model
 * type for the partial class.
 */
namespace OblaRo.Windows.Views.Designations
{
    using ViewModels.Designations;

    [ServiceRegistration(ServiceInstanceScope.Dependent)]
    public partial class EditTranscriptNameDateView : EditTranscriptNameDateViewBase
    {
        public EditTranscriptNameDateView()
        {
            InitializeComponent();
        }
    }

    public class EditTranscriptNameDateViewBase : DialogViewBase<IEditTranscriptNameDateViewModel>
    {
    }
}
