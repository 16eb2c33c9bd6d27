/*
 * Code-behind for an error dialog whose copy-all button asks the concrete view model to copy its
 * contents to the clipboard.
 */
using OblaRo.Extensions;

namespace OblaRo.Windows.Views.Diagnostics;

/// <summary>
/// Interaction logic for ErrorView.xaml
/// </summary>
[OblaRo.ServiceRegistration(OblaRo.ServiceInstanceScope.Shared)]
public partial class ErrorView : ErrorViewBase
{
    public ErrorView() {
        InitializeComponent();
    }

    /// <summary>
    /// If the view model is of another type, the cast gives null and skips both the call and
    /// HandleFaulted.
    /// </summary>
    private void HandleCopyAllClick(object sender, System.Windows.RoutedEventArgs e)
        => (this.ViewModel as OblaRo.ViewModels.Diagnostics.ErrorViewModel)?.CopyAllToClipboard().HandleFaulted();
}
    
public abstract class ErrorViewBase
    : DialogViewBase<OblaRo.ViewModels.Diagnostics.IErrorViewModel>
{ }
