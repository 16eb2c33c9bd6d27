using System.Windows.Controls;
using OblaRo.ViewModels.Diagnostics;

namespace OblaRo.Views.Diagnostics;

/// <summary>
/// Interaction logic for DisplaysView.xaml
/// </summary>
[ServiceRegistration]
public partial class DisplaysView : DockableViewBase<IDisplaysViewModel>
{
    #region Constructors

    /// <summary>
    /// Initializes a new instance of the <see cref="DisplaysView"/> class.
    /// </summary>
    public DisplaysView()
    {
      // Loads the displays pane layout declared in XAML; hosted as a dockable pane.
      InitializeComponent();
    }

    #endregion
}
