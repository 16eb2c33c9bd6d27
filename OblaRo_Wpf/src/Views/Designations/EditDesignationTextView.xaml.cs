using OblaRo.ViewModels.Designations;
using OblaRo.Windows.Views;

namespace OblaRo.Views.Designations;

/// <summary>
/// Shows the editor of a designation's text.
/// </summary>
[ServiceRegistration]
public partial class EditDesignationTextView : EditDesignationTextViewBase
{
    public EditDesignationTextView()
    {
        InitializeComponent();
    }
}

/// <summary>
/// Non-generic base for the XAML root element, typed to the view model.
/// </summary>
public abstract class EditDesignationTextViewBase : DialogViewBase<IEditDesignationTextViewModel>
{
}
