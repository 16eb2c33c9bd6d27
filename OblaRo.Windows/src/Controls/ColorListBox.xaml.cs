/*
 * A list box of Drawing.Color items that keeps SelectedItem and the SelectedColor dependency
 * property in step, exposing the color as a hex string as well. Setting SelectedColor fires
 * HandleSelectedColorChanged, which selects the matching item. Picking an item runs
 * OnSelectionChanged, which writes the color back. The loop stops because WPF raises the changed
 * callback only when the value actually differs. A "more colors" click opens a dialog through the
 * view model's navigation service and pushes the chosen color into the control and into whatever
 * the color and item bindings point at.
 */
using System.Threading.Tasks;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.ComponentModel;

using OblaRo.Collections;
using OblaRo.Extensions;

namespace OblaRo.Windows.Controls {
    /// <summary>
    /// Displays and edits <see cref="Color"/> values.
    /// </summary>
    public partial class ColorListBox : System.Windows.Controls.ListBox,
        System.ComponentModel.INotifyPropertyChanged {
        /// <inheritdoc />
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Gets or sets the selected color.
        /// </summary>
        public Drawing.Color? SelectedColor {
            get => GetValue(SelectedColorProperty) as Drawing.Color?;
            set => SetValue(SelectedColorProperty, value);
        }

        /// <summary>
        /// The value of <see cref="SelectedColor"/> in hex format.
        /// </summary>
        public string SelectedColorHex {
            get => SelectedColor?.Hex;
            set {
                // Text that fails to parse is ignored, so the previous color stays; there is no
                // error signal here.
                if (!Drawing.Color.TryParse(value, out Drawing.Color color)) {
                    return;
                }

                // The change event is raised only for a real change. Re-entering the same color,
                // such as "#FF0000" while red is selected, does nothing.
                if (color != SelectedColor) {
                    SelectedColor = color;
                    OnPropertyChanged(nameof(SelectedColorHex));
                }
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ColorListBox"/> class.
        /// </summary>
        public ColorListBox() => InitializeComponent();

        /// <inheritdoc />
        protected override void OnSelectionChanged(SelectionChangedEventArgs e) {
            base.OnSelectionChanged(e);

            // A null or non-color selection leaves SelectedColor as it was, so clearing the list
            // does not clear the color.
            if (SelectedItem is Drawing.Color color) {
                SelectedColor = color;
            }
        }

        private async Task EditColor() {
            // Without a view model as DataContext there is no navigation service, so the dialog
            // cannot be shown.
            if (!(DataContext is ViewModels.IViewModel vm)) {
                return;
            }

            // The bound source object and property are found by reflection so the chosen color can
            // be written straight to them. With no binding, every value below is null and those
            // writes are skipped.
            BindingExpression colorBindingExpression =
                GetBindingExpression(SelectedColorProperty);

            object colorSource = colorBindingExpression?.ResolvedSource;
            string colorSourcePropertyName =
                colorBindingExpression?.ResolvedSourcePropertyName;

            PropertyInfo colorProperty =
                colorSource?.GetType().GetProperty(colorSourcePropertyName);

            BindingExpression itemBindingExpression =
                GetBindingExpression(SelectedItemProperty);

            object itemSource = itemBindingExpression?.ResolvedSource;
            string itemSourcePropertyName =
                itemBindingExpression?.ResolvedSourcePropertyName;

            PropertyInfo itemProperty =
                itemSource?.GetType().GetProperty(itemSourcePropertyName);

            // The palette is passed to the dialog only when ItemsSource is an ObservableList of
            // colors; otherwise null is passed.
            var colors = ItemsSource as ObservableList<Drawing.Color>;

            // Only a Color result changes anything; any other result leaves the control and its
            // sources untouched.
            if (await vm.NavigationService.ShowColorDialog(
                SelectedColor, colors) is Drawing.Color selectedColor) {
                SelectedColor = selectedColor;
                SelectedItem = selectedColor;

                colorProperty?.SetValue(colorSource, selectedColor);
                itemProperty?.SetValue(itemSource, selectedColor);
            }
        }

        private void OnPropertyChanged(
            [CallerMemberName] string propertyName = null)
            => PropertyChanged?.Invoke(
                this, new PropertyChangedEventArgs(propertyName));

        /// <summary>
        /// The task is not awaited; it is passed through HandleFaulted and discarded.
        /// </summary>
        private void HandleMoreColorsClick(object sender, RoutedEventArgs e)
            => _ = EditColor().HandleFaulted();

        private static void HandleSelectedColorChanged(
            DependencyObject sender, DependencyPropertyChangedEventArgs e) {
            var listBox = sender as ColorListBox;
            var color = e.NewValue as Drawing.Color?;

            // A null color clears the selection, and the hex string is re-announced because it
            // derives from SelectedColor.
            listBox.SelectedItem = color;
            listBox.OnPropertyChanged(nameof(SelectedColorHex));
        }

        /// <summary>
        /// See <see cref="SelectedColor"/>.
        /// </summary>
        public static readonly DependencyProperty SelectedColorProperty
            = DependencyProperty.Register(
                nameof(SelectedColor), typeof(Drawing.Color?),
                typeof(ColorListBox),
                new FrameworkPropertyMetadata(null,
                    FrameworkPropertyMetadataOptions.AffectsRender |
                    FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    new PropertyChangedCallback(
                        HandleSelectedColorChanged)));

        private void MoreColorsButton_GotKeyboardFocus(object sender,
            KeyboardFocusChangedEventArgs e) {
        }
    }
}
