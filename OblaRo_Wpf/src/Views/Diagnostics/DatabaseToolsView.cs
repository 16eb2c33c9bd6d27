using System.Windows.Controls;
using OblaRo.ViewModels.Diagnostics;

namespace OblaRo.Views.Diagnostics;

/// <summary>
/// Interaction logic for DatabaseToolsView.xaml
/// </summary>
[ServiceRegistration]
public partial class DatabaseToolsView : DatabaseToolsViewBase
{
    #region Constructors

    /// <summary>
    /// Initializes a new instance of the <see cref="DatabaseToolsView"/> class.
    /// </summary>
    public DatabaseToolsView()
    {
      // Loads the database tools layout declared in XAML.
      InitializeComponent();
    }

    #endregion
}

#region Related types

/// <summary>
/// Closes the generic dialog base over the tools view model so XAML can use it as root.
/// </summary>
public abstract class DatabaseToolsViewBase : DialogViewBase<IDatabaseToolsViewModel>
{
}

#endregion
