/*
 * Code-behind for a toolbar that shows and hides a media search bar through the IMediaTabViewModel
 * in its DataContext. Focus entering the search field makes the bar visible. Losing focus hides it
 * unless focus moved into the Grid named "SearchContainer" or the view model is still searching or
 * filtered. The click handlers look up the "SearchMediaBarField" text box among visual children
 * and focus it; the clear handler first clears the local filter.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using OblaRo.Extensions;
using OblaRo.ViewModels.MediaTrees;

namespace OblaRo.Views.MediaTrees {
  public partial class MediaTabToolbar : ItemsControl {

    public MediaTabToolbar(): base(){
      this.InitializeComponent();
    }

    void SearchMediaBarField_GotFocus(object sender, RoutedEventArgs e) {
      var vm = DataContext as IMediaTabViewModel;
      if (vm != null) {
        vm.IsSearchBarVisible = true;
      }
    }

    void SearchMediaBar_LostFocus(object sender, RoutedEventArgs e) {

      var vm = DataContext as IMediaTabViewModel;
      if (vm != null) {

        // Always remain visible if any of the filters are still applied.
        var focusChangedEventArgs = e as KeyboardFocusChangedEventArgs;
        if (focusChangedEventArgs != null) {
          var focus = focusChangedEventArgs.NewFocus as FrameworkElement;
          if (focus != null) {
            // Focus moving between controls inside the search container counts as staying in the
            // search bar, so the bar is not hidden.
            if (focus.FindVisualAncestor<Grid>(f => f.Name == "SearchContainer") != null) {
              return;
            }
          }
        }
        if (!vm.IsSearchingOrFiltered) {
          vm.IsSearchBarVisible = false;
        }
      }
    }

    void HandleShowResultsLocalTabClick(object sender, RoutedEventArgs e) {
      TextBox field;
      if (this.TryFindVisualChild<TextBox>(c => c.Name == "SearchMediaBarField", out field)) {
        field.Focus();
      }
    }

    void HandleShowResultsAllTabClick(object sender, RoutedEventArgs e) {
      TextBox field;
      if (this.TryFindVisualChild<TextBox>(c => c.Name == "SearchMediaBarField", out field)) {
        field.Focus();
      }
    }

    /// <summary>
    /// The filter is cleared before focusing, so the refocused field shows the cleared state;
    /// focusing still runs when there is no view model.
    /// </summary>
    void HandleClearLocalSearchFilterClick(object sender, RoutedEventArgs e) {
      var vm = DataContext as IMediaTabViewModel;
      if (vm != null) {
        vm.ClearLocalSearchFilter();
      }
      TextBox field;
      if (this.TryFindVisualChild<TextBox>(c => c.Name == "SearchMediaBarField", out field)) {
        field.Focus();
      }
    }
  }
}
