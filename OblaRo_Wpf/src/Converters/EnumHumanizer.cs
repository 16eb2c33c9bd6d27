/*
 * Turns enum values into readable text with Humanizer for one-way bindings; any other value,
 * including null, passes through unchanged.
 */
using Humanizer;
using System;
using System.Globalization;
using System.Windows.Data;

namespace OblaRo.Converters;

/// <summary>Implementation of <see cref="IValueConverter"/> that converts enum
/// instances to human-readable strings.</summary>
public class EnumHumanizer : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter,
        CultureInfo culture)
    {
        // A LetterCasing converter parameter picks the casing; any other parameter means Title
        // casing.
        return value is Enum enumValue
            ? enumValue.Humanize(parameter is LetterCasing letterCasing
                ? letterCasing : LetterCasing.Title)
            : value;
    }

    public object ConvertBack(object value, Type targetType, object parameter,
        CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
