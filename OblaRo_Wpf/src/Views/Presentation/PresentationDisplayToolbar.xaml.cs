using System.Windows.Controls;

namespace OblaRo.Views.Presentation;

/// <summary>
/// The transport toolbar of a presentation display: its buttons run the presentation commands
/// on the display's view model (the toolbar's data context), and the presentation toolbar
/// settings show the toolbar and each button.
/// </summary>
public partial class PresentationDisplayToolbar : UserControl
{
    public PresentationDisplayToolbar()
    {
        InitializeComponent();
    }
}
