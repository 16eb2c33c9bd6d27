using System.Windows;
using OblaRo.Models;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Designations;

namespace OblaRo.Views.Designations;

/// <summary>
/// Edits the case's designation highlighters: the list with its ID and name, and the buttons that
/// add, remove, reorder or reset them; a row's colour button opens the colour dialog.
/// </summary>
[ServiceRegistration(ServiceInstanceScope.Transient)]
public partial class EditHighlightersView : EditHighlightersViewBase
{
    public EditHighlightersView()
    {
        InitializeComponent();
    }

    private EditHighlightersViewModel? Model => ViewModel as EditHighlightersViewModel;

    /// <summary>
    /// Opens the colour dialog on the row's highlighter colour, over the program's palette; OK
    /// sets the colour, Cancel leaves it.
    /// </summary>
    private async void HandleEditColorClick(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not IItemViewModel<Highlighter> { Item: { } highlighter } || Model is not { } model)
            return;

        var color = await model.NavigationService.ShowColorDialog(highlighter.Color, model.AppSettings.General.Colors);
        if (color is { } picked)
            highlighter.Color = picked;
    }

    private void HandleAddClick(object sender, RoutedEventArgs e) => Model?.AddHighlighter();

    private void HandleRemoveClick(object sender, RoutedEventArgs e) => Model?.RemoveSelectedHighlighter();

    private void HandleMoveUpClick(object sender, RoutedEventArgs e) => Model?.MoveSelectedUp();

    private void HandleMoveDownClick(object sender, RoutedEventArgs e) => Model?.MoveSelectedDown();

    private void HandleDefaultsClick(object sender, RoutedEventArgs e) => Model?.SetDefaultHighlighters();
}
