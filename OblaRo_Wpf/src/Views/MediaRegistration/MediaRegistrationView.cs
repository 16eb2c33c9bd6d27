/*
 * Code-behind for the media registration dialog. It forwards grid and button events to the view
 * model. While a cell is being edited, the Yes button container is disabled. The grid's selection
 * is copied into the view model's selected candidates, which the contextual menu shown on right
 * click acts on. The three button handlers start view model tasks and log any faults under the UI
 * aspect.
 */
using System.Windows.Controls;
using OblaRo.ViewModels.MediaRegistration;
using OblaRo.Windows.Views;
using System.Windows;
using OblaRo.Extensions;
using OblaRo.Collections;
using System.Linq;
using System.Windows.Input;

namespace OblaRo.Views.MediaRegistration;

/// <summary>
/// Interaction logic for MediaRegistrationView.xaml
/// </summary>
[ServiceRegistration]
public partial class MediaRegistrationView : MediaRegistrationViewBase
{
  #region Constructors

  /// <summary>
  /// Initializes a new instance of the <see cref="MediaRegistrationView"/> class.
  /// </summary>
  public MediaRegistrationView()
  {
    InitializeComponent();
  }

  #endregion


  #region Event Handling

  private void DataGrid_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
  {
    // This stays disabled until CellEditEnding fires, which in WPF happens whether the edit is
    // committed or cancelled.
    YesButtonContainer.IsEnabled = false;
  }

  private void DataGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
  {
    YesButtonContainer.IsEnabled = true;
  }

  // The selected rows are the candidates the contextual menu's items act on.
  private void DataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
  {
    // Only MediaRegistration rows are copied; any other selected item types are dropped.
    ViewModel?.SelectedRegistrationCandidates.SetItems(((DataGrid)sender).SelectedItems.OfType<OblaRo.Models.MediaRegistration>().ToReadOnly());
  }

  private void DataGrid_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
  {
    ViewModel?.ContextualMenuModel.ShowContextualMenu((DataGrid)sender);
  }

  /// <summary>
  /// This is null when the view model isn't the concrete MediaRegistrationViewModel; the button
  /// handlers then do nothing.
  /// </summary>
  private MediaRegistrationViewModel? Registration => ViewModel as MediaRegistrationViewModel;

  private void HandleAssignUniqueIDsClick(object sender, RoutedEventArgs e) => Registration?.AssignUniqueIDs().HandleFaulted(LogAspect.UI);

  private void HandleClearAllNamesClick(object sender, RoutedEventArgs e) => Registration?.ClearAllNames().HandleFaulted(LogAspect.UI);

  private void HandleDeselectErroredMediaClick(object sender, RoutedEventArgs e) => Registration?.DeselectErroredMedia().HandleFaulted(LogAspect.UI);

  #endregion
}

#region Related types

public abstract class MediaRegistrationViewBase : DialogViewBase<IMediaRegistrationViewModel>
{
}

#endregion
