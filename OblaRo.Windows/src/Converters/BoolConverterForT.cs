using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Data;

namespace OblaRo.Windows.Converters
{
    /// <summary>
    /// Converts a bool to one of two values of T, and back.
    /// </summary>
    public abstract class BoolConverter<T> : IValueConverter
    {
        public T TrueValue { get; set; }

        public T FalseValue { get; set; }

        /// <summary>
        /// Anything but true gives FalseValue.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is true ? TrueValue : FalseValue;
        }

        /// <summary>
        /// Only TrueValue gives true.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is T typed && EqualityComparer<T>.Default.Equals(typed, TrueValue);
        }
    }
}
