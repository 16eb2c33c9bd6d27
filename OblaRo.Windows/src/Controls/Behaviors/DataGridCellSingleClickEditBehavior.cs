/*
 * Puts the DataGrid into edit mode as soon as a row gains focus, so a single click edits a cell
 * instead of needing a second one. Each row gets a GotFocus handler when it loads, and the handler
 * is removed when the row unloads.
 */
using Microsoft.Xaml.Behaviors;
using System.Windows;
using System.Windows.Controls;

namespace OblaRo.Windows.Controls.Behaviors;

public class DataGridCellSingleClickEditBehavior : Behavior<DataGrid>
{
    protected override void OnAttached()
    {
        base.OnAttached();

        AssociatedObject.LoadingRow   += OnLoadingRow;
        AssociatedObject.UnloadingRow += OnUnloading;
    }

    protected override void OnDetaching()
    {
        base.OnDetaching();

        AssociatedObject.LoadingRow   -= OnLoadingRow;
        AssociatedObject.UnloadingRow -= OnUnloading;
    }

    private void OnLoadingRow(object? sender, DataGridRowEventArgs e) =>
        e.Row.GotFocus += OnGotFocus;

    private void OnUnloading(object? sender, DataGridRowEventArgs e) =>
        e.Row.GotFocus -= OnGotFocus;

    private void OnGotFocus(object sender, RoutedEventArgs e)
    {
        var row = (DataGridRow)sender;

        // Rows already in edit mode are skipped, so moving focus between controls inside an
        // editing row does not start the edit again.
        if (!row.IsEditing)
        {
            AssociatedObject.BeginEdit(e);
        }
    }
}
