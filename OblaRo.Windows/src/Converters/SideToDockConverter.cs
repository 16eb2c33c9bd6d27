/*
 * Maps the app's Side values one-to-one onto WPF Dock values for binding, and back again. Both
 * directions unbox through a nullable cast, so null or a value of another type gives null. So does
 * any member outside the four named cases.
 */
using System;
using System.Windows.Controls;
using System.Windows.Data;
using OblaRo.Spatial;

namespace OblaRo.Windows.Converters
{
    public class SideToDockConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The nullable cast accepts a boxed Side or null without throwing, unlike a direct
            // cast.
            var v = value as Side?;
            if (v != null)
                switch (v.Value)
                {
                    case Side.Top:
                        return Dock.Top;
                    case Side.Bottom:
                        return Dock.Bottom;
                    case Side.Left:
                        return Dock.Left;
                    case Side.Right:
                        return Dock.Right;
                }

            // Reached for null, foreign types and any Side member other than Top, Bottom, Left and
            // Right.
            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var v = value as Dock?;
            if (v != null)
                switch (v.Value)
                {
                    case Dock.Top:
                        return Side.Top;
                    case Dock.Bottom:
                        return Side.Bottom;
                    case Dock.Left:
                        return Side.Left;
                    case Dock.Right:
                        return Side.Right;
                }

            return null;
        }
    }
}
