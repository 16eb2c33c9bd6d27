using System.Windows;
using OblaRo.ViewModels.Designations;

namespace OblaRo.Views.Designations;

/// <summary>
/// Edits the case's designation highlighters: the list with its ID and name, and the buttons that
/// add, remove, reorder or reset them.
/// </summary>
[ServiceRegistration(ServiceInstanceScope.Transient)]
public partial class EditHighlightersView : EditHighlightersViewBase
{
    public EditHighlightersView()
    {
        InitializeComponent();
    }

    private EditHighlightersViewModel? Model => ViewModel as EditHighlightersViewModel;

    private void HandleAddClick(object sender, RoutedEventArgs e) => Model?.AddHighlighter();

    private void HandleRemoveClick(object sender, RoutedEventArgs e) => Model?.RemoveSelectedHighlighter();

    private void HandleMoveUpClick(object sender, RoutedEventArgs e) => Model?.MoveSelectedUp();

    private void HandleMoveDownClick(object sender, RoutedEventArgs e) => Model?.MoveSelectedDown();

    private void HandleDefaultsClick(object sender, RoutedEventArgs e) => Model?.SetDefaultHighlighters();
}
