using System.Windows.Controls;
using OblaRo.ViewModels.Diagnostics;

namespace OblaRo.Views.Diagnostics;

/// <summary>
/// Interaction logic for ErrorView.xaml
/// </summary>
[ServiceRegistration]
public partial class ErrorView : ErrorViewBase
{
    #region Constructors

    /// <summary>
    /// Initializes a new instance of the <see cref="ErrorView"/> class.
    /// </summary>
    public ErrorView()
    {
      // Loads the error dialog layout declared in XAML.
      InitializeComponent();
    }

    #endregion
}

#region Related types

/// <summary>
/// Closes the generic dialog base over the error view model so XAML can use it as root.
/// </summary>
public abstract class ErrorViewBase : DialogViewBase<IErrorViewModel>
{
}

#endregion
