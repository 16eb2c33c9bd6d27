using OblaRo.ViewModels.Diagnostics;

namespace OblaRo.Views.Diagnostics;

/// <summary>
/// Interaction logic for LogView.xaml
/// </summary>
[ServiceRegistration]
[DockablePresentation(DesiredPaneHeight = 250, InsertAtBeginning = true, Position = DockPosition.DockedBottom)]
public partial class LogView : DockableViewBase<ILogViewModel>
{
    #region Constructors

    /// <summary>
    /// Initializes a new instance of the <see cref="LogView"/> class.
    /// </summary>
    public LogView()
    {
      // Loads the log pane layout; the docking attribute places it at the bottom, 250 units tall,
      // ahead of other panes.
      InitializeComponent();
    }

    #endregion
}
