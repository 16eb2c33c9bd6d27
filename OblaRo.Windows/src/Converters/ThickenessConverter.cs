/*
 * Copies the four edge values between the app's float-based Thickness and WPF's double-based
 * Thickness. Null or other-typed input becomes new Thickness(0f) going in, and a default WPF
 * Thickness with all edges zero coming back.
 */
using System;
using System.Windows.Data;
using OblaRo.Spatial;
namespace OblaRo.Windows.Converters
{
    public class ThickenessConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var t = (value as Thickness?) ?? new Thickness(0f);
            return new System.Windows.Thickness(t.Left, t.Top, t.Right, t.Bottom);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var t = (value as System.Windows.Thickness?) ?? new System.Windows.Thickness();
            // Each double is narrowed to float, so values beyond float precision are rounded.
            return new Thickness((float)t.Left, (float)t.Top, (float)t.Right, (float)t.Bottom);
        }
    }
}
