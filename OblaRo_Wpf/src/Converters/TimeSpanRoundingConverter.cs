/*
 * Formats a bound TimeSpan as a duration string, rounding by the converter parameter given as an
 * int or a numeric string; converting back is not supported.
 */
using OblaRo.Extensions;
using System;
using System.Globalization;
using System.Windows.Data;

namespace OblaRo.Converters;

public class TimeSpanRoundingConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object parameter, CultureInfo culture)
    {
        // Values that are not a TimeSpan, including null, return null.
        var span = value is TimeSpan ts ? ts : (TimeSpan?)null;
        if (span == null)
            return null;

        // A null, non-numeric or otherwise typed parameter gives 0.
        var roundTo = parameter is int n1
            ? n1
            : (parameter is string s1 && int.TryParse(s1, out var n2)
                ? n2
                : 0);

        return span.Value.ToDurationString(roundTo, true);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
