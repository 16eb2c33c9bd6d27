using System.Windows;
using OblaRo.ViewModels.Diagnostics;
using OblaRo.Windows.Views;

namespace OblaRo.Views.Diagnostics;

/// <summary>
/// Shows the selections pane.
/// </summary>
[ServiceRegistration]
public partial class SelectionsView : SelectionsViewBase
{
    public SelectionsView()
    {
        InitializeComponent();
    }

    private void HandleClearContentSelectionClick(object sender, RoutedEventArgs e) => (ViewModel as SelectionsViewModel)?.ClearContentSelection();
}

/// <summary>
/// Non-generic base for the XAML root element, typed to the view model.
/// </summary>
public abstract class SelectionsViewBase : DockableViewBase<ISelectionsViewModel>
{
}
