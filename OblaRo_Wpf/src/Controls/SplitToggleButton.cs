using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace OblaRo.Controls;

/// <summary>
/// A toggle button that drops down its context menu below itself while checked.
/// </summary>
public class SplitToggleButton : ToggleButton
{
    public static readonly DependencyProperty DropDownContextMenuProperty = DependencyProperty.Register(
        nameof(DropDownContextMenu), typeof(ContextMenu), typeof(SplitToggleButton),
        new PropertyMetadata(null, HandleDropDownContextMenuChanged));

    /// <summary>
    /// Raised after the drop-down menu opens.
    /// </summary>
    public event EventHandler? DropDownOpened;

    public ContextMenu? DropDownContextMenu
    {
        get => (ContextMenu?)GetValue(DropDownContextMenuProperty);
        set => SetValue(DropDownContextMenuProperty, value);
    }

    protected override void OnChecked(RoutedEventArgs e)
    {
        base.OnChecked(e);

        if (DropDownContextMenu is not { } menu)
            return;

        menu.PlacementTarget = this;
        menu.Placement = PlacementMode.Bottom;
        menu.IsOpen = true;
        DropDownOpened?.Invoke(this, EventArgs.Empty);
    }

    protected override void OnUnchecked(RoutedEventArgs e)
    {
        base.OnUnchecked(e);

        if (DropDownContextMenu is { IsOpen: true } menu)
            menu.IsOpen = false;
    }

    private static void HandleDropDownContextMenuChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var button = (SplitToggleButton)d;
        if (e.OldValue is ContextMenu oldMenu)
            oldMenu.Closed -= button.HandleMenuClosed;
        if (e.NewValue is ContextMenu newMenu)
            newMenu.Closed += button.HandleMenuClosed;
    }

    /// <summary>
    /// A menu closed by a click elsewhere leaves the button unchecked.
    /// </summary>
    private void HandleMenuClosed(object sender, RoutedEventArgs e)
    {
        IsChecked = false;
    }
}
