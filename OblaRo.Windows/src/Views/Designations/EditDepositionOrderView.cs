/*
 * Code-behind for a dialog that reorders deposition entries. Each button handler forwards to a
 * sort or move method on the concrete view model, which the base class exposes only through the
 * interface type.
 */
using System.Windows;
using OblaRo.ViewModels.Designations;

namespace OblaRo.Windows.Views.Designations;

/// <summary>
/// Interaction logic for EditDepositionOrderView.xaml
/// </summary>
[OblaRo.ServiceRegistration(OblaRo.ServiceInstanceScope.Shared)]
public partial class EditDepositionOrderView
    : EditDepositionOrderViewBase
{
    public EditDepositionOrderView() {
        InitializeComponent();
    }

    /// <summary>
    /// This is null when no view model is set or it is not the concrete class, and then each
    /// handler's ?. call does nothing.
    /// </summary>
    private EditDepositionOrderViewModel? Order => this.ViewModel as EditDepositionOrderViewModel;

    private void HandleSortByIdClick(object sender, RoutedEventArgs e) => this.Order?.SortById();

    private void HandleSortByDeponentNameClick(object sender, RoutedEventArgs e) => this.Order?.SortByDeponentName();

    private void HandleSortByDateClick(object sender, RoutedEventArgs e) => this.Order?.SortByDate();

    private void HandleMoveUpClick(object sender, RoutedEventArgs e) => this.Order?.MoveSelectedUp();

    private void HandleMoveDownClick(object sender, RoutedEventArgs e) => this.Order?.MoveSelectedDown();
}
    
public abstract class EditDepositionOrderViewBase
    : DialogViewBase<OblaRo.ViewModels.Designations.IEditDepositionOrderViewModel>
{}
