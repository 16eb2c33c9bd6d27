/*
 * Lets bindings move colors between System.Drawing and WPF. Convert wraps a drawing color in a new
 * SolidColorBrush through ColorHelper, and ConvertBack reads a solid brush's color back through
 * ColorExtensions.
 */
using System;
using System.Windows.Data;
using System.Windows.Media;

namespace OblaRo.Windows.Converters
{
    public class ColorToBrushConverter : IValueConverter
    {
        public object Convert(
            object value,
            Type targetType,
            object parameter,
            System.Globalization.CultureInfo culture)
        {
            // Null or any value that is not a drawing color gives a null brush.
            return value != null && value is System.Drawing.Color
                ? new SolidColorBrush(OblaRo.Windows.Helpers.ColorHelper.Convert((System.Drawing.Color)value))
                : null;
        }

        public object ConvertBack(
            object value,
            Type targetType,
            object parameter,
            System.Globalization.CultureInfo culture)
        {
            // Null or non-solid brushes fall back to Transparent, because the result is a Color
            // struct.
            return value != null && value is SolidColorBrush brush
                ? OblaRo.Windows.Helpers.ColorExtensions.ToDrawingColor(brush.Color)
                : System.Drawing.Color.Transparent;
        }
    }
}
