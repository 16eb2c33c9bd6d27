/*
 * Code-behind for the print dialog that passes each button click on to the PrintDialogViewModel.
 */
using OblaRo.ViewModels.Printing;
using OblaRo.Windows.Views;
using System.Windows;
using OblaRo.Extensions;

namespace OblaRo.Views.Printing;

/// <summary>
/// Shows the print dialog.
/// </summary>
[ServiceRegistration]
public partial class PrintDialogView : PrintDialogViewBase
{
    public PrintDialogView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Null when ViewModel is not a PrintDialogViewModel, so the handlers below then do nothing.
    /// </summary>
    private PrintDialogViewModel? Dialog => ViewModel as PrintDialogViewModel;

    private void HandlePrinterPropertiesClick(object sender, RoutedEventArgs e) => Dialog?.HandlePrinterPropertiesClick();

    private void HandlePreviousPreviewPageClick(object sender, RoutedEventArgs e) => Dialog?.HandlePreviousPreviewPageClick();

    private void HandleNextPreviewPageClick(object sender, RoutedEventArgs e) => Dialog?.HandleNextPreviewPageClick();

    /// <summary>
    /// The edit's task is passed to HandleFaulted, not awaited, so the click returns without
    /// waiting for it.
    /// </summary>
    private void HandleEditFieldClick(object sender, RoutedEventArgs e) => Dialog?.EditSelectedField().HandleFaulted();
}

/// <summary>
/// Non-generic base for the XAML root element, typed to the view model.
/// </summary>
public abstract class PrintDialogViewBase : DialogViewBase<IPrintDialogViewModel>
{
}
