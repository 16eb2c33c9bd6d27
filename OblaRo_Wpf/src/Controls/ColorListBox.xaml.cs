/*
 * Lists colours and keeps a bindable SelectedColor in step with the list selection. Choosing a
 * colour item sets SelectedColor, and a change to SelectedColor sets the selected item and
 * announces SelectedColorHex. SelectedColorHex lets a hex string read or set the colour. The More
 * Colors button opens the view model's colour dialog, then writes the chosen colour to the control
 * and straight to the bound source properties.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.ViewModels;

namespace OblaRo.Controls;

/// <summary>
/// Interaction logic for ColorListBox.xaml
/// </summary>
public partial class ColorListBox : ListBox, INotifyPropertyChanged
{
    #region Dependency Properties

    /// <summary>
    /// Binds two-way by default, so a plain binding pushes list picks back to the source.
    /// </summary>
    public static readonly DependencyProperty SelectedColorProperty =
        DependencyProperty.Register(
            nameof(SelectedColor),
            typeof(Color?),
            typeof(ColorListBox),
            new FrameworkPropertyMetadata(
                null,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault | FrameworkPropertyMetadataOptions.AffectsRender,
                HandleSelectedColorChanged));

    #endregion

    #region Events

    /// <summary>
    /// Raised only for SelectedColorHex, which is not a dependency property and needs its own
    /// notification.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    #endregion

    #region Constructor

    public ColorListBox()
    {
        InitializeComponent();
    }

    #endregion

    #region Event Handlers
    protected override void OnSelectionChanged(SelectionChangedEventArgs e)
    {
        base.OnSelectionChanged(e);

        // Non-colour items and a cleared selection leave SelectedColor unchanged.
        if (SelectedItem is Color color)
        {
            SelectedColor = color;
        }
    }

    private async Task EditColor()
    {
        // Without a view model as data context there is no navigation service to open the dialog,
        // so nothing happens.
        if (DataContext is not IViewModel owner)
        {
            return;
        }

        // The binding sources are resolved before the dialog is awaited, so the result can be
        // written back to them through reflection. With no binding, the source and property stay
        // null and that write is skipped.
        var bindingExpr = GetBindingExpression(SelectedColorProperty);
        object? colorSource = bindingExpr?.ResolvedSource;
        string? colorMember = bindingExpr?.ResolvedSourcePropertyName;
        PropertyInfo? colorProperty = colorSource?.GetType().GetProperty(colorMember);

        var bindingExpr2 = GetBindingExpression(Selector.SelectedItemProperty);
        object? itemSource = bindingExpr2?.ResolvedSource;
        string? itemMember = bindingExpr2?.ResolvedSourcePropertyName;
        PropertyInfo? itemProperty = itemSource?.GetType().GetProperty(itemMember);

        ObservableList<Color>? items = ItemsSource as ObservableList<Color>;

        Color? result = await owner.NavigationService.ShowColorDialog(SelectedColor, items)!;

        // A null result, as from a cancelled dialog, changes nothing.
        if (result is not null)
        {
            SelectedColor = result;
            SelectedItem = result;

            if (colorProperty != null)
            {
                colorProperty.SetValue(colorSource, result);
            }

            if (itemProperty != null)
            {
                itemProperty.SetValue(itemSource, result);
            }
        }
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    #endregion

    #region Properties

    public Color? SelectedColor
    {
        get => (Color?)GetValue(SelectedColorProperty);
        set => SetValue(SelectedColorProperty, value);
    }

    public string? SelectedColorHex
    {
        get => SelectedColor?.Hex;
        set
        {
            // Text that does not parse, or that names the current colour, is ignored and raises no
            // notification.
            if (Color.TryParse(value, out Color color) && color != SelectedColor)
            {
                SelectedColor = color;
                OnPropertyChanged();
            }
        }
    }

    private static void HandleSelectedColorChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
    {
        ColorListBox colorListBox = (ColorListBox)sender;
        // A cleared value gives null, which also clears the list selection.
        Color? color = e.NewValue as Color?;

        colorListBox.SelectedItem = color;
        colorListBox.OnPropertyChanged(nameof(SelectedColorHex));
    }
    #endregion

    /// <summary>
    /// The "More Colors..." button opens the colour dialog for the selected colour.
    /// </summary>
    private void HandleMoreColorsClick(object sender, RoutedEventArgs e)
        => _ = EditColor().HandleFaulted();

    private void MoreColorsButton_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {

    }
}
