using System.Windows.Controls;
using OblaRo.ViewModels.Diagnostics;

namespace OblaRo.Views.Diagnostics;

/// <summary>
/// Interaction logic for MonkeyView.xaml
/// </summary>
[ServiceRegistration]
public partial class MonkeyView : MonkeyViewBase
{
    #region Constructors

    /// <summary>
    /// Initializes a new instance of the <see cref="MonkeyView"/> class.
    /// </summary>
    public MonkeyView()
    {
      // Loads the window layout declared in XAML.
      InitializeComponent();
    }

    #endregion
}

#region Related Types

/// <summary>
/// Closes the generic window base over the view model interface so XAML can use it as root.
/// </summary>
public abstract class MonkeyViewBase : WindowViewBase<IMonkeyViewModel>
{
}

#endregion
